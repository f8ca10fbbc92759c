using Microsoft.Extensions.Logging;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Состояние запуска проверки целостности игры
/// </summary>
public class CheckingGameIntegrityState(
    IGameCheckerService gameCheckerService,
    IVerifyCacheService verifyCacheService,
    ILogger<CheckingGameIntegrityState> logger
) : ILauncherState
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

    private TaskCompletionSource _completionSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // флаг обязательности
    public bool IsRequired { get; private set; }

    /// <inheritdoc/>
    public async Task<StepOutcome> Execute(
        Action<string, double>? progress,
        CancellationToken cancellationToken)
    {
        // A fresh completion source on every run keeps WaitForCompletionAsync from returning an
        // earlier run's finished task.
        _completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationToken?.Dispose();
        CancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            // читаем флаг из кэша
            var cache = await verifyCacheService.GetAsync();

            // A missing cache counts as a required check, the same rule CheckingFilesState
            // applies.
            IsRequired = cache is null || cache.IsNeedGameIntegrity;

            var result = await gameCheckerService.CheckGameIntegrity(
                progress,
                CancellationToken.Token);

            // Handles the case where the checker returns normally after cancellation, so the
            // result is not mistaken for success or a missing game.
            if (CancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            
            // A false result means the broken files were queued in the verify cache, so their
            // download follows.
            return result ? StepOutcome.Completed : StepOutcome.UpdateRequired;
        }

        catch (OperationCanceledException)
        {
            logger.LogWarning("Checking game integrity cancelled");
            return StepOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Checking game integrity failed");
            return StepOutcome.Failed;
        }
        finally
        {
            // Runs on every exit path, so anything awaiting WaitForCompletionAsync is always
            // released.
            _completionSource.TrySetResult();
        }
    }

    /// <inheritdoc/>
    public void Cancel() => CancellationToken?.Cancel();

    /// <inheritdoc/>
    public Task WaitForCompletionAsync() => _completionSource.Task;
    
}
