/*
 * Watches a running game process. It polls for a gta_sa process with a window title for up to ten
 * seconds. If that window is the device-selection dialog, it waits until the title becomes the
 * game window. Then it waits for the process to exit. Every path returns Completed, which
 * LauncherTransitions turns into a new file check. A linked CancellationTokenSource carries both
 * the caller's token and Cancel().
 */
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

public class MonitoringGameState : ILauncherState
{
	public MonitoringGameState(ILogger<MonitoringGameState> logger)
	{
		this._logger = logger;
	}

	public string StateMessage { get; set; } = null!;
	public string? AdditionalMessage { get; set; } = null!;
	public double Progress { get; set; }
	public string? ActionText { get; } = null!;
	public bool IsAwaitingUserAction => false;
	public CancellationTokenSource CancellationToken { get; set; } = null!;

	private const string GTA_PROCESS = "gta_sa";
	private const string GTA_WINDOW_TITLE = "Advance RP";
	private const string GTA_SELECTED_DEVICE = "Device Selection";

	async Task<Process?> WaitForGameStartAsync(CancellationToken token)
	{
		// The loop stops on the ten-second timeout or on this state's own token. If the timeout
		// fires during Task.Delay, an OperationCanceledException is thrown while process is still
		// null.
		while (!token.IsCancellationRequested && !CancellationToken.Token.IsCancellationRequested)
		{
			var process = Process.GetProcessesByName(GTA_PROCESS)
				.FirstOrDefault(p => !string.IsNullOrEmpty(p.MainWindowTitle));
			if (process != null)
			{
				return process;
			}

			await Task.Delay(500, token);
		}

		return null;
	}

	async Task<Process?> WaitForDeviceSelectionAsync()
	{
		while (!CancellationToken.Token.IsCancellationRequested)
		{
			// First throws if no gta_sa process remains, and Execute's general catch handles that
			// exception.
			var process = Process.GetProcessesByName(GTA_PROCESS).First();
			if (process.MainWindowTitle == GTA_WINDOW_TITLE)
			{
				return process;
			}

			await Task.Delay(500, CancellationToken.Token);
		}

		return null;
	}

	public async Task<StepOutcome> Execute(
		Action<string, double> progress,
		CancellationToken cancellationToken
	)
	{
		// The previous linked source is disposed first, so running Execute again leaves a single
		// source linked to the new caller token.
		this.CancellationToken?.Dispose();
		this.CancellationToken = CancellationTokenSource
			.CreateLinkedTokenSource(cancellationToken);

		Process? process = null;

		try
		{
			// The timeout limits only the detection phase. The device-selection wait and the exit
			// wait use only the linked source.
			var timeoutToken = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			process = await this.WaitForGameStartAsync(timeoutToken.Token);
			if (process == null)
			{
				return StepOutcome.Completed;
			}

			if (process.MainWindowTitle == GTA_SELECTED_DEVICE)
			{
				process = await this.WaitForDeviceSelectionAsync();
				if (process == null)
				{
					return StepOutcome.Completed;
				}
			}

			this.StateMessage = "Игра запущена";
			progress?.Invoke(string.Empty, 100);

			// Waiting for the exit uses the linked token. A Cancel() during play therefore ends in
			// the catch below, which kills the game process.
			await process!.WaitForExitAsync(this.CancellationToken.Token);
		}
		catch (OperationCanceledException)
		{
			this._logger.LogInformation("Ожидание запуска игры отменено.");
			process?.Kill();
		}
		catch (Exception ex)
		{
			process?.Kill();
			this._logger.LogError(ex, "Ошибка во время ожидания запуска игры");
		}

		return StepOutcome.Completed;
	}

	public void Cancel() { this.CancellationToken?.Cancel(); }
	public Task WaitForCompletionAsync() => Task.CompletedTask;

	private ILogger<MonitoringGameState> _logger;
}
