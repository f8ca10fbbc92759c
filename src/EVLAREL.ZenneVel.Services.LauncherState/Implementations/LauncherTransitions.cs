/*
 * Maps a finished state and the StepOutcome it reported to the next launcher state. Each case
 * matches the current state by its runtime type, and usually reads the outcome to choose a branch.
 * States come from the injected factory. Failure and cancellation paths wrap a RetryState around a
 * deferred factory call, so the target state is created only when the user takes the retry action.
 */
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

public sealed class LauncherTransitions
{
	public LauncherTransitions(IStateFactory factory)
	{
		this.factory = factory;
	}

	/// <summary>
	/// Returns a new state object on every path except one: a RetryState hands back whatever its
	/// stored delegate builds. Unmatched pairs throw InvalidOperationException.
	/// </summary>
	public ILauncherState Next(ILauncherState state, StepOutcome outcome)
	{
		switch (state)
		{
			case CheckingGameRunningState:
				return outcome == StepOutcome.GameRunning
					? this.Create<MonitoringGameState>()
					: this.Create<CheckFileServerStatusState>();
			case CheckFileServerStatusState:
				return outcome == StepOutcome.NoConnection
					? this.Create<NoConnectionState>()
					: this.Create<CheckingFilesState>();
			// NoConnectionState reports Completed when the game is already installed, and that
			// result becomes an offline ReadyToPlayState. Any other result, such as GameMissing,
			// gives a retry that carries the extra details line.
			case NoConnectionState:
				return outcome == StepOutcome.Completed
					? this.Create<ReadyToPlayState>().Offline()
					: this.Retry(
						"Отсутствует соединение с сервером.",
						"Повторить",
						this.Create<CheckFileServerStatusState>,
						"Отсутствуют необходимые компоненты для запуска игры."
					);
			case CheckingFilesState:
				return outcome switch
				{
					StepOutcome.Completed => this.Create<ReadyToPlayState>(),
					StepOutcome.UpdateRequired => this.Create<NeedUpdateState>(),
					StepOutcome.DownloadRequired => this.Create<DownloadingState>(),
					StepOutcome.GameMissing => this.Create<ExtractingState>(),
					StepOutcome.IntegrityRequired => this.Create<CheckingGameIntegrityState>(),
					StepOutcome.Cancelled => this.Retry("Операция отменена",
						"Продолжить", this.Create<CheckFileServerStatusState>),
					StepOutcome.Failed => this.Retry("Не удалось проверить файлы",
						"Повторить", this.Create<CheckFileServerStatusState>),
					_ => throw new InvalidOperationException(
						$"Нет перехода из {state.GetType().Name} по результату {outcome}."
					)
				};
			// NeedUpdateState ignores the outcome and always goes on to downloading.
			case NeedUpdateState:
				return this.Create<DownloadingState>();
			case DownloadingState:
				return outcome switch
				{
					StepOutcome.Completed => this.Create<CheckingFilesState>(),
					StepOutcome.PartiallyUpdated => this.Create<ReadyToPlayState>(),
					StepOutcome.GameMissing => this.Retry("Не удалось загрузить файлы игры",
						"Повторить", this.Create<DownloadingState>),
					StepOutcome.Cancelled => this.Retry("Обновление приостановлено",
						"Продолжить", this.Create<DownloadingState>),
					_ => this.Retry("Не удалось обновить файлы",
						"Повторить", this.Create<DownloadingState>)
				};
			// The guarded arms are checked in order. For example, Cancelled with IsRequired true
			// retries the integrity check, Cancelled with IsRequired false returns to
			// CheckingFilesState, and Failed falls through to the final retry.
			case CheckingGameIntegrityState:
				return outcome switch
				{
					StepOutcome.Completed => this.Create<CheckingFilesState>(),
					StepOutcome.UpdateRequired => this.Create<DownloadingState>(),
					_ when ((CheckingGameIntegrityState)state).IsRequired
							&& outcome == StepOutcome.Cancelled => this
						.Retry("Проверка файлов приостановлена", "Продолжить",
							this.Create<CheckingGameIntegrityState>),
					_ when (((CheckingGameIntegrityState)state).IsRequired == false)
							&& outcome == StepOutcome.Cancelled => this.Create<CheckingFilesState>(),
					_ => this.Retry("Не удалось проверить файлы игры", "Повторить",
						this.Create<CheckingGameIntegrityState>)
				};
			case ExtractingState:
				return outcome switch
				{
					StepOutcome.Completed => this.Create<CheckingDriverState>(),
					StepOutcome.Cancelled => this.Retry("Распаковка приостановлена",
						"Продолжить", this.Create<ExtractingState>),
					_ => this.Retry("Не удалось распаковать игру",
						"Повторить", this.Create<CheckFileServerStatusState>)
				};
			case CheckingDriverState:
				return outcome == StepOutcome.Completed
					? this.Create<ReadyToPlayState>()
					: this.Retry("Не удалось установить драйверы",
						"Повторить", this.Create<CheckingDriverState>);
			case RestoreGameState:
				return outcome == StepOutcome.Completed
					? this.Create<CheckingGameIntegrityState>()
					: this.Retry("Не удалось восстановить игру",
						"Повторить", this.Create<RestoreGameState>);
			case ChooseGameFolderState:
				return outcome == StepOutcome.Completed
					? this.Create<CheckingFilesState>()
					: this.Create<ChooseGameFolderState>();
			case MonitoringGameState:
				return this.Create<CheckingFilesState>();
			// The retry target is built here by invoking the delegate stored through Configure.
			case RetryState retryState:
				return retryState.CreateRetryTarget();
			// Any state type without its own case lands here. Only Cancelled and Failed are
			// handled; every other outcome throws.
			default:
				return outcome switch
				{
					StepOutcome.Cancelled => this.Retry("Операция отменена",
						"Продолжить", this.Create<CheckFileServerStatusState>),
					StepOutcome.Failed => this.Retry("Не удалось проверить файлы",
						"Повторить", this.Create<CheckFileServerStatusState>),
					_ => throw new InvalidOperationException(
						$"Нет перехода из {state.GetType().Name} по результату {outcome}."
					)
				};
		}
	}

	private readonly IStateFactory factory;

	private TState Create<TState>() where TState : ILauncherState
	{
		return this.factory.CreateState<TState>();
	}

	/// <summary>
	/// The optional details argument becomes the retry state's AdditionalMessage, and a null value
	/// becomes an empty string.
	/// </summary>
	private RetryState Retry(
		string message,
		string actionText,
		Func<ILauncherState> retry,
		string? details = null
	)
	{
		return this.Create<RetryState>().Configure(message, actionText, retry, details);
	}
}
