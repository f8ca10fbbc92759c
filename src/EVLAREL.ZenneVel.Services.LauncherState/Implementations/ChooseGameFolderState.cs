/*
 * Lets the user pick the game installation folder, and always reports that it awaits user action.
 * When a path is chosen, it is stored in user settings and saved, and then the verify cache is
 * reset for the new location. An empty choice ends as Cancelled.
 */
using EVLAREL.ZenneVel.Common.Helpers;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Состояние выбора папки игры
/// </summary>
public class ChooseGameFolderState(IUserSettingsService userSettingsService, IVerifyCacheService verifyCacheService) : ILauncherState
{
    /// <inheritdoc/>
    public string? StateMessage { get; set; } = "Выберите папку для установки игры";

    /// <inheritdoc/>
    public string? AdditionalMessage { get; set; }

    /// <inheritdoc/>
    public double Progress { get; set; }

    /// <summary>
    /// Действие (кнопка в UI)
    /// </summary>
    public string? ActionText { get; set; } = "Выбрать папку";

    /// <summary>
    /// Состояние ожидает действия от пользователя
    /// </summary>
    public bool IsAwaitingUserAction => true;

    /// <inheritdoc/>
    public CancellationTokenSource? CancellationToken { get; set; }

    /// <inheritdoc/>
    public async Task<StepOutcome> Execute(Action<string, double>? progress, CancellationToken cancellationToken)
    {
        var folderPath = await OpenFolderDialogHelper.OpenFolderDialog();

        // An empty or whitespace path leaves the settings and the cache unchanged.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return StepOutcome.Cancelled;
        }

        // The path is written to the shared settings object before SaveSettings. The cache reset
        // runs last, so cached file state is discarded only once the new folder has been saved.
        userSettingsService.UserSettings.GamePath = folderPath;
        await userSettingsService.SaveSettings();
        await verifyCacheService.ResetForNewGameFolderAsync();

        return StepOutcome.Completed;
    }

    /// <inheritdoc/>
    public void Cancel()
    {
    }

    /// <inheritdoc/>
    public Task WaitForCompletionAsync() => Task.CompletedTask;
}
