/*
 * Inputs for one install run: target mod, the catalogue searched for its dependencies, an optional
 * progress callback, and ids already being processed.
 */
using EVLAREL.ZenneVel.Services.Modification.Models;

namespace EVLAREL.ZenneVel.Services.Modification.Data;

internal sealed class InstallOperationOptions
{
	public required ModificationInformation Modification { get; init; }
	
	public required IReadOnlyList<ModificationInformation> AvailableMods { get; init; }
	
	public Action<string, double>? Progress { get; init; }
	
	public HashSet<string> ProcessingModIds { get; init; } = [];
}
