/*
 * Restores the game folder to its tracked files. It collects the files owned by installed mods,
 * asks the game checker for untracked files while excluding those, deletes each one, and then
 * removes empty directories deepest first. RetryState, also declared here, is the waiting state
 * that holds a message and a deferred builder for the state to return to.
 */
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

public class RestoreGameState : ILauncherState
{
	public RestoreGameState(
		IGameCheckerService checker,
		IInstalledModsStore modIndex,
		IUserSettingsService settings,
		ILogger<RestoreGameState> logger
	)
	{
		this._checker = checker;
		this._modIndex = modIndex;
		this._settings = settings;
		this._logger = logger;
	}

	public string StateMessage { get; set; } = null!;
	public string? AdditionalMessage { get; set; } = null!;
	public double Progress { get; set; } = 0;
	public string? ActionText { get; } = null!;
	public bool IsAwaitingUserAction => false;
	public CancellationTokenSource CancellationToken { get; set; } = null!;

	public async Task<StepOutcome> Execute(
		Action<string, double>? progress,
		CancellationToken cancellationToken
	)
	{
		// A new completion source is made for each run. With RunContinuationsAsynchronously, code
		// awaiting WaitForCompletionAsync does not run inline inside TrySetResult.
		this._completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		try
		{
			this._logger.LogInformation("Приступаем к восстановлению игры.");

			progress?.Invoke("Изучаем файлы с игрой.", 0);
			// GetExcludeFiles returns null when no mods are installed, and that null becomes an
			// empty exclusion list here.
			var excludedFiles = await this.GetExcludeFiles() ?? new List<string>();

			var untrackedGameFiles = await this._checker.DetectUntrackedGameFiles(
				excludedFiles,
				progress,
				cancellationToken
			);

			progress?.Invoke("Удаляем лишние файлы", 0);

			// The token only stops the delegate from starting. Once running, the deletion loops do
			// not check it.
			await Task.Run(() =>
			{
				foreach (var file in untrackedGameFiles)
				{
					progress?.Invoke($"Удаляем {file}", 100);
					// Tries each file up to three times with no delay between tries. A missing
					// file or a successful delete stops the loop. After three failures the file is
					// skipped and only the errors are logged.
					for (int attempt = 0; attempt < 3; attempt++)
					{
						try
						{
							if (File.Exists(file))
							{
								File.Delete(file);
							}

							break;
						}
						catch (Exception ex)
						{
							this._logger.LogError(
								"Не удалось удалить файл {File} | Ошибка: {Exception}",
								file,
								ex
							);
						}
					}
				}

				// OrderByDescending buffers every path before it yields any, so deleting folders
				// during the loop does not disturb the enumeration. Longer paths come first: for
				// example, Game\a\b (9 characters) comes before Game\a (6), so a child is removed
				// before its parent is checked.
				var directories = Directory
					.EnumerateDirectories(
						this._settings.UserSettings.GamePath,
						"*",
						SearchOption.AllDirectories)
					.OrderByDescending(d => d.Length);

				foreach (var directory in directories)
				{
					// A directory is deleted only if it has no entries at the moment it is
					// reached.
					if (!Directory.EnumerateFileSystemEntries(
						    directory).Any())
					{
						try
						{
							Directory.Delete(directory);
						}
						catch (Exception ex)
						{
							this._logger.LogError("Не удалось удалить папку {Dir}: {Error}", directory, ex);
						}
					}
				}
			}, cancellationToken);

			return StepOutcome.Completed;
		}
		catch (OperationCanceledException)
		{
			this._logger.LogInformation("Восстановление игры отменено.");
			return StepOutcome.Cancelled;
		}
		catch (Exception ex)
		{
			this._logger.LogError(ex, "Не удалось восстановить игру");
			return StepOutcome.Failed;
		}
		finally
		{
			// The finally block signals completion on success, cancellation and failure alike.
			this._completionSource.TrySetResult();
		}
	}

	/// <summary>
	/// Cancel is a no-op. Only the token passed to Execute can stop a restore.
	/// </summary>
	public void Cancel()
	{
	}

	public Task WaitForCompletionAsync() => this._completionSource.Task;

	/// <summary>
	/// Flattens the file lists of every installed mod, treats a null list as empty, and keeps
	/// duplicates. It returns null rather than an empty list when the store has no mods.
	/// </summary>
	async Task<List<string>?> GetExcludeFiles()
	{
		var excludeFiles = new List<string>();
		var modInfo = await this._modIndex.GetAllAsync(System.Threading.CancellationToken.None);

		if (modInfo.Count == 0)
		{
			return null;
		}

		foreach (var mod in modInfo)
		{
			excludeFiles.AddRange(mod.Files ?? []);
		}

		return excludeFiles;
	}

	private IGameCheckerService _checker;
	private IInstalledModsStore _modIndex;
	private IUserSettingsService _settings;
	private ILogger<RestoreGameState> _logger;
	private TaskCompletionSource _completionSource;
}

/// <summary>
/// Shows an error or pause message with an action button. The state to resume is kept as a delegate
/// and built only through CreateRetryTarget.
/// </summary>
public class RetryState : ILauncherState
{
	private Func<ILauncherState>? _retry;

	public string StateMessage { get; set; } = "Операция прервана";
	public string? AdditionalMessage { get; set; } = string.Empty;
	public double Progress { get; set; }
	public string? ActionText { get; private set; } = "Повторить";
	public bool IsAwaitingUserAction => true;

	public CancellationTokenSource CancellationToken { get; set; } = null!;

	/// <summary>
	/// Overwrites the message, the button text, the details and the retry delegate. It returns this
	/// same instance for chaining.
	/// </summary>
	public RetryState Configure(
		string message,
		string actionText,
		Func<ILauncherState> retry,
		string? details = null
	)
	{
		this.StateMessage = message;
		this.ActionText = actionText;
		this.AdditionalMessage = details ?? String.Empty;
		this._retry = retry;
		return this;
	}

	public ILauncherState CreateRetryTarget()
	{
		// Throws when Configure was never called, because then no retry delegate exists.
		return this._retry?.Invoke() ?? throw new InvalidOperationException("Не задано действие повтора.");
	}

	/// <summary>
	/// Execute completes immediately. LauncherTransitions ignores its outcome and asks
	/// CreateRetryTarget for the next state.
	/// </summary>
	public Task<StepOutcome> Execute(
		Action<string, double>? progress,
		CancellationToken cancellationToken
	) => Task.FromResult(StepOutcome.Completed);

	public void Cancel()
	{
	}

	public Task WaitForCompletionAsync() => Task.CompletedTask;
}
