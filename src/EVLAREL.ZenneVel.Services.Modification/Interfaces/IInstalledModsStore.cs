/*
 * Storage contract for installed-mod entries addressed by mod id, which the steps use to look up,
 * record and remove installed mods.
 */
using EVLAREL.ZenneVel.Services.Modification.Models;

namespace EVLAREL.ZenneVel.Services.Modification.Interfaces;

public interface IInstalledModsStore
{
	Task<IReadOnlyList<InstalledModEntry>> GetAllAsync(CancellationToken token);
	
	Task<InstalledModEntry?> GetAsync(string modId, CancellationToken token);
	
	Task AddOrUpdateAsync(InstalledModEntry entry, CancellationToken token);
	
	Task RemoveAsync(string modId, CancellationToken token);
	
	Task SetModState(string modId, bool state);
}
