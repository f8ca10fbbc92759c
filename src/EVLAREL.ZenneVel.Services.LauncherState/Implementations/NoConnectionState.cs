/*
 * Handles the case where the file server cannot be reached. It checks only whether the game is
 * already present, so the launcher can still offer offline play.
 */
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

public class NoConnectionState : ILauncherState
{
	public NoConnectionState(IGameCheckerService gameChecker)
	{
		this._gameChecker = gameChecker;
	}

	public string? ActionText { get; }
	public bool IsAwaitingUserAction => false;
	public CancellationTokenSource CancellationToken { get; set; } = null!;

	public string StateMessage { get; set; } = null!;
	public string? AdditionalMessage { get; set; }
	public double Progress { get; set; }

	public async Task<StepOutcome> Execute(
		Action<string, double>? progress,
		CancellationToken cancellationToken
	)
	{
		// The cancellation token and progress callback are not used. The result depends only on
		// IsGameExist: Completed leads to offline ReadyToPlayState, and GameMissing leads to a
		// retry.
		return await this._gameChecker.IsGameExist() ? StepOutcome.Completed : StepOutcome.GameMissing;
	}

	public void Cancel()
	{
	}

	public Task WaitForCompletionAsync() => Task.CompletedTask;

	private IGameCheckerService _gameChecker;
}
