/*
 * Resolves launcher state objects by type from the dependency-injection container, which gives
 * LauncherTransitions new states without knowing their dependencies.
 */
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;
using Microsoft.Extensions.DependencyInjection;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations.Factory;

public class StateFactory : IStateFactory
{
	public StateFactory(IServiceProvider services)
	{
		this._services = services;
	}

	public TState CreateState<TState>() where TState : ILauncherState
	{
		// GetRequiredService throws InvalidOperationException when TState has no registration,
		// instead of returning null.
		return this._services.GetRequiredService<TState>();
	}

	private IServiceProvider _services;
}
