/*
 * Lets LauncherTransitions obtain launcher state instances by their type.
 */
namespace EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;

public interface IStateFactory
{
	TState CreateState<TState>() where TState : ILauncherState;
}
