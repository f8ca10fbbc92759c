namespace EVLAREL.ZenneVel.Services.GameDeployment.Exceptions;

public sealed class AdvanceCoreNotFoundError : Exception
{
    /// <summary>
    /// A null message becomes empty, so Message never returns null.
    /// </summary>
    public AdvanceCoreNotFoundError(string message)
    {
        Message = message ?? String.Empty;
    }

    public override string Message { get; }
}
