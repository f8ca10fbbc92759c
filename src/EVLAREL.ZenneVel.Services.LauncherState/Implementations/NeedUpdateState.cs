/*
 * A prompt that waits for the user's update action. Execute finishes at once with Completed, and
 * LauncherTransitions moves to DownloadingState whatever the outcome.
 */
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

public class NeedUpdateState : ILauncherState
{
	public string StateMessage { get; set; } = "Требуется обновить";
	public string? AdditionalMessage { get; set; } = String.Empty;
	public string? ActionText { get; } = "Обновить";
	public bool IsAwaitingUserAction => true;
	public double Progress { get; set; }
	public CancellationTokenSource CancellationToken { get; set; } = null!;

	public Task<StepOutcome> Execute(
		Action<string, double>? progress,
		CancellationToken cancellationToken
	) => Task.FromResult(StepOutcome.Completed);

	/// <summary>
	/// Cancel does nothing because Execute never runs long enough to need it.
	/// </summary>
	public void Cancel()
	{
	}

	public Task WaitForCompletionAsync() => Task.CompletedTask;
}
