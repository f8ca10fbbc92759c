/*
 * The final idle state that offers the play action. Execute completes immediately. A version
 * reached from NoConnectionState is flagged offline.
 */
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

public class ReadyToPlayState : ILauncherState
{
	public string StateMessage { get; set; } = "Готово к запуску";
	public string? AdditionalMessage { get; set; } = string.Empty;
	public double Progress { get; set; } = 100;
	public string? ActionText { get; } = "Играть";
	public bool IsAwaitingUserAction => true;
	public CancellationTokenSource CancellationToken { get; set; } = null!;

	/// <summary>
	/// Sets the flag on this same instance and returns it, so the call can be chained after Create.
	/// The private setter means nothing else clears the flag.
	/// </summary>
	public ReadyToPlayState Offline()
	{
		this.IsOffline = true;
		return this;
	}

	public Task<StepOutcome> Execute(
		Action<string, double>? progress,
		CancellationToken cancellationToken
	) => Task.FromResult(StepOutcome.Completed);

	public void Cancel()
	{
	}

	public Task WaitForCompletionAsync() => Task.CompletedTask;

	public bool IsOffline { get; private set; }
}
