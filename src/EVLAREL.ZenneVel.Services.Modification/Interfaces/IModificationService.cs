/*
 * Public operations for installing, removing and reinstalling mods and for checking updates.
 * InstallCoreAsync takes the options object, through which the dependency step passes on the
 * caller's catalogue, progress callback and set of ids in progress. Because it is internal, it can
 * be called only within this assembly.
 */
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Models;

namespace EVLAREL.ZenneVel.Services.Modification.Interfaces;

public interface IModificationService
{
	Task InstallAsync(ModificationInformation modification, Action<string, double> progress,
		CancellationToken cancellationToken);
	
	/// <summary>
	/// Основной метод установки модификации.
	/// </summary>
	internal Task InstallCoreAsync(InstallOperationOptions options, CancellationToken cancellationToken);
	
	Task UninstallAsync(string modId, CancellationToken cancellationToken);
	
	Task ReinstallAsync(
		ModificationInformation modification,
		Action<string, double> progress,
		CancellationToken cancellationToken);
	
	Task<IReadOnlyList<ModificationInformation>> GetAvailableModsAsync(
		CancellationToken cancellationToken = default);
	
	Task<int> GetModsForUpdatesCountAsync();
	
	IReadOnlyCollection<ModificationManifest> CompareModsForUpdates(
		List<ModificationManifest> serverMods,
		List<InstalledModEntry> installedMods);
}
