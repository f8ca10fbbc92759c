/*
 * Decides which launcher step comes after a file check. Missing game files are first queued into
 * the verify cache, and then the cache is read. Pending downloads or deletions route to
 * DownloadRequired or UpdateRequired. Otherwise the game's presence and the cache's integrity flag
 * choose between GameMissing, IntegrityRequired and Completed.
 */
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Проверяет Файлы
/// </summary>
public class CheckingFilesState(
    ILogger<CheckingFilesState> logger,
    IGameCheckerService gameCheckerService,
    IVerifyCacheService verifyCacheService) 
    : ILauncherState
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
    public async Task<StepOutcome> Execute(Action<string, double>? progress, CancellationToken cancellationToken)
    {
        CancellationToken?.Dispose();
        CancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        StateMessage = "Проверка файлов лаунчера";
        progress?.Invoke(string.Empty, 0);
        // The scan gets CancellationToken.None, so neither the passed token nor Cancel stops it.
        // The linked source created above is not read anywhere else in this method.
        var missingFiles = (await gameCheckerService.GetMissingFiles(System.Threading.CancellationToken.None)).ToList();

        if (missingFiles.Count != 0)
        {
            await verifyCacheService.EnqueueFilesAsync(missingFiles);
        }

        var verifyCache = await verifyCacheService.GetAsync();
        // Whether a cache was stored must be recorded before the null is replaced with an empty
        // instance, because a missing cache later forces an integrity check.
        var isCacheExist = verifyCache != null;
        verifyCache ??= new();
        // Files to fetch or delete take priority over every later check. For example, a cache with
        // two entries in ToDelete and none in Files still returns here, before the game-existence
        // test.
        if (verifyCache.Files.Count > 0 || verifyCache.ToDelete.Count > 0)
        {
            if (verifyCache.IsUpdateAccepted)
            {
                logger?.LogInformation("Имеются файлы к обновлению, игрок уже согласился. Загружаем.");
                return StepOutcome.DownloadRequired;                
            }

            logger?.LogInformation("Имеются файлы к обновлению. Переходим к update.");
            return StepOutcome.UpdateRequired;
        }
        else if (verifyCache.IsUpdateAccepted)
        {
            // Nothing is pending, so a leftover acceptance is cleared. Otherwise the next batch of
            // updates would go straight to DownloadRequired instead of UpdateRequired.
            await verifyCacheService.SetUpdateAcceptedAsync(false);
        }

        var isGameExist = await gameCheckerService.IsGameExist();
        if (!isGameExist)
        {
            return StepOutcome.GameMissing;
        }

        // Reached only when nothing is pending and the game exists. A cache that was absent before
        // this call, or one that flags integrity, sends the launcher to a full check.
        if (!isCacheExist || verifyCache.IsNeedGameIntegrity)
        {
            logger?.LogInformation("Необходимо произвести принудительную проверку целостности.");
            return StepOutcome.IntegrityRequired;
        }
        
        return StepOutcome.Completed;
    }

    /// <inheritdoc/>
    public void Cancel() => CancellationToken?.Cancel();

    /// <inheritdoc/>
    public Task WaitForCompletionAsync() => Task.CompletedTask;
}
