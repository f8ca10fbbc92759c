/*
 * Installs each dependency named in the mod's manifest by calling the service's core install
 * recursively with the same catalogue, progress callback and shared set of ids. The shared set
 * means an id is handled at most once per run. Dependencies already in the store are skipped, and
 * one missing from the catalogue aborts with an exception. Rollback does nothing.
 */
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг установки зависимостей мода.
/// </summary>
internal sealed class InstallDependenciesStep : IModificationStep
{
	private readonly IModificationService _modificationService;
	private readonly IInstalledModsStore _store;
	
	public InstallDependenciesStep(IModificationService modificationService, IInstalledModsStore store)
	{
		_modificationService = modificationService;
		_store = store;
	}
	
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		context.Logger?.LogInformation("Установка зависимостей модификации: {Mod}", context.Modification.Manifest.Id);
		
		foreach (var dependencyId in context.Modification.Manifest.DependsOn)
		{
			// Add returns false for an id seen earlier in this run, so a dependency listed by
			// several mods is installed once.
			if (!context.ProcessingModIds.Add(dependencyId))
			{
				continue;
			}
			
			var installedDependency = await _store.GetAsync(dependencyId, token);
			if (installedDependency != null)
			{
				continue;
			}
			
			var dependencyMod = context.AvailableMods
				.FirstOrDefault(m => m.Manifest.Id == dependencyId);
			
			if (dependencyMod == null)
			{
				throw new InvalidOperationException(
					$"Зависимость {dependencyId} не найдена на сервере.");
			}
			
			var dependencyOptions = new InstallOperationOptions
			{
				Modification = dependencyMod,
				AvailableMods = context.AvailableMods,
				Progress = context.DownloadProgress,
				ProcessingModIds = context.ProcessingModIds,
			};
			
			await _modificationService.InstallCoreAsync(dependencyOptions, token);
		}
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		return Task.CompletedTask;
	}
}
