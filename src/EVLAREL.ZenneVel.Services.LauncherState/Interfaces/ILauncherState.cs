/*
 * The contract every launcher step implements: display properties, plus an Execute whose
 * StepOutcome LauncherTransitions maps to the next state.
 */
namespace EVLAREL.ZenneVel.Services.LauncherState.Interfaces;

public interface ILauncherState
{
	string StateMessage { get; set; }
	string? AdditionalMessage { get; set; }
	double Progress { get; set; }
	string? ActionText { get; }
	bool IsAwaitingUserAction { get; }
	CancellationTokenSource CancellationToken { get; set; }

	Task<StepOutcome> Execute(
		Action<string, double>? progress,
		CancellationToken cancellationToken
	);

	void Cancel();
	Task WaitForCompletionAsync();
}

/// <summary>
/// Results a step can report. LauncherTransitions pairs each result with the state type to pick the
/// successor.
/// </summary>
public enum StepOutcome
{
	Completed,
	GameRunning,
	NoConnection,
	UpdateRequired,
	DownloadRequired,
	GameMissing,
	IntegrityRequired,
	PartiallyUpdated,
	Cancelled,
	Failed
}
