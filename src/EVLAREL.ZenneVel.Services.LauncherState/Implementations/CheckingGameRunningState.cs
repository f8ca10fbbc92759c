using Microsoft.Extensions.Logging;
using System.Diagnostics;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Состояние проверки запущена ли игра
/// </summary>
public class CheckingGameRunningState(ILogger<CheckingGameRunningState> logger) : ILauncherState
{
    private const string GTA_PROCESS = "gta_sa";
    private const string GTA_WINDOW_TITLE = "Example Server";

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
    public Task<StepOutcome> Execute(
        Action<string, double>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            // Only processes with this exact name are checked; the name is matched without
            // extension.
            var processes = Process.GetProcessesByName(GTA_PROCESS);
            // A running process only counts if its main window title equals the server title
            // exactly, so a game opened for another server is not reported as running.
            var isGameRunning = processes.Any(p => p.MainWindowTitle == GTA_WINDOW_TITLE);
            foreach (var process in processes) process.Dispose();
            if (isGameRunning)
            {
                return Task.FromResult(StepOutcome.GameRunning);
            }
        }

        catch (Exception ex)
        {
            // If the process query fails, it is logged and the step reports Completed, so
            // launching goes ahead.
            logger.LogError("Не удалось проверить состояние игры | " + ex.Message);
        }

        return Task.FromResult(StepOutcome.Completed);
    }

    /// <inheritdoc/>
    public void Cancel()
    {
    }

    /// <inheritdoc/>
    public Task WaitForCompletionAsync() => Task.CompletedTask;
}
