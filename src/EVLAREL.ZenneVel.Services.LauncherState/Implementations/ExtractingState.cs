/*
 * Unpacks the game archive at the application's archive path into the user's game folder as one
 * launcher step, mapping the result to Completed, Cancelled or Failed. Each Execute builds a fresh
 * linked cancellation source that Cancel trips. The completion source is set in finally, so
 * WaitForCompletionAsync resolves however extraction ends.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Состояние для распаковки архива игры.
/// </summary>
public class ExtractingState : ILauncherState
{
    private ILogger<ExtractingState> _logger;
    private IGameExtractorService _gameExtractorService;
    private IUserSettingsService _userSettingsService;

    public string StateMessage { get; set; }
    public string AdditionalMessage { get; set; }
    public double Progress { get; set; }
    public string ActionText { get; }
    public bool IsAwaitingUserAction => false;
    public CancellationTokenSource? CancellationToken { get; set; }

    private TaskCompletionSource _completionSource = default!;

    public ExtractingState(
        ILogger<ExtractingState> logger,
        IGameExtractorService gameExtractorService,
        IUserSettingsService userSettingsService)
    {
        _logger = logger;
        _gameExtractorService = gameExtractorService;
        _userSettingsService = userSettingsService;
    }

    public async Task<StepOutcome> Execute(Action<string, double> progress, CancellationToken cancellationToken)
    {
        // Replaced on every run so that waiters see only the latest execution; continuations are
        // kept off the finally path.
        _completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            CancellationToken?.Dispose();
            // The previous source is disposed, and the new one fires when either the caller's
            // token or Cancel fires.
            CancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ApplicationPaths applicationPaths = new ApplicationPaths();
            string archivePath = applicationPaths.GetArchiveFilePath();

            await _gameExtractorService.ExtractArchiveAsync(
                archivePath,
                _userSettingsService.UserSettings.GamePath,
                progress,
                true, CancellationToken.Token);

            return StepOutcome.Completed;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Распаковка отменена.");
            return StepOutcome.Cancelled;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            _logger.LogError("Extracting state | " + ex.Message);
            return StepOutcome.Failed;
        }
        finally
        {
            // Completes waiters after every outcome, including failure.
            _completionSource.TrySetResult();
        }
    }

    public void Cancel() => CancellationToken?.Cancel();

    public Task WaitForCompletionAsync() => _completionSource.Task;
}
