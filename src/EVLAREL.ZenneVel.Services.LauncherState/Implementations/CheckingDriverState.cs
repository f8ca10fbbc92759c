using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Состояние проверки установки драйвера. 
/// </summary>
public class CheckingDriverState(IGameDriverService gameDriverService, ILogger<CheckingDriverState> logger)
    : ILauncherState
{
    /// <inheritdoc/>
    public string StateMessage { get; set; } = default!;

    /// <inheritdoc/>
    public string? AdditionalMessage { get; set; } = default!;

    /// <inheritdoc/>
    public double Progress { get; set; }

    /// <summary>
    /// К этому состоянию привязанное действие не подразумевает кнопку так как статус
    /// общий для нескольких из за чего тут все взаимодействия лаунчера уже разобраны.
    /// </summary>
    public string? ActionText => null;

    /// <summary>
    /// Состояние ожидает действия от пользователя
    /// </summary>
    public bool IsAwaitingUserAction => false;

    /// <inheritdoc/>
    public CancellationTokenSource? CancellationToken { get; set; }

    /// <inheritdoc/>
    public async Task<StepOutcome> Execute(Action<string, double>? progress, CancellationToken cancellationToken)
    {
            // The linked source lets this state be cancelled with the caller's token, but Cancel
            // is empty and the driver call takes no token, so an install in progress does not
            // stop.
            CancellationToken?.Dispose();
            CancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                await gameDriverService.CheckAndInstallDriversAsync();
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, ends as Failed, and only the message
                // text is logged, not the stack trace.
                logger.LogWarning("Не удалось выполнить этап проверки и установки драйверов. | " + ex.Message);
                return StepOutcome.Failed;
            }

            return StepOutcome.Completed;
    }

    /// <inheritdoc/>
    public void Cancel()
    {
    }

    /// <inheritdoc/>
    public Task WaitForCompletionAsync() => Task.CompletedTask;
}
