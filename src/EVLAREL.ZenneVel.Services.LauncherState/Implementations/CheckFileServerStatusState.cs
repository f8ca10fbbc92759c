using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Проверяет Доступность Сервера Файлов
/// </summary>
public class CheckFileServerStatusState(IManifestService manifestService) : ILauncherState
{
    /// <summary>
    /// Действие (кнопка в UI)
    /// </summary>
    public string? ActionText { get; set; }

    /// <summary>
    /// Состояние ожидает действия от пользователя
    /// </summary>
    public bool IsAwaitingUserAction => false;

    /// <inheritdoc/>
    public CancellationTokenSource? CancellationToken { get; set; }

    /// <inheritdoc/>
    public string StateMessage { get; set; } = default!;

    /// <inheritdoc/>
    public string? AdditionalMessage { get; set; } = default!;

    /// <inheritdoc/>
    public double Progress { get; set; }

    /// <inheritdoc/>
    public async Task<StepOutcome> Execute(Action<string, double>? progress,
        CancellationToken cancellationToken)
    {
        // A null manifest is the only sign of no connection here; any manifest, even an empty one,
        // counts as the server being reachable. Exceptions from the manifest service are not
        // caught, so they propagate to the caller.
        var manifest = await manifestService.GetServerManifestAsync(cancellationToken);
        return manifest == null ? StepOutcome.NoConnection : StepOutcome.Completed;

    }

    /// <inheritdoc/>
    public void Cancel() => CancellationToken?.Cancel();

    /// <inheritdoc/>
    public Task WaitForCompletionAsync() => Task.CompletedTask;
}
