namespace EVLAREL.ZenneVel.Services.Modification.Models;

public sealed class ModificationManifest
{
	public required string Id { get; set; }
	
	public string Title { get; set; } = string.Empty;
	
	public string Version { get; set; } = string.Empty;
	
	public required ModificationArchive Archive { get; set; }
	
	/// <summary>
	/// Ids of the mods that have to be installed first.
	/// </summary>
	public List<string> DependsOn { get; set; } = [];
}

/// <summary>
/// The mod's archive on the mirror, with the size and XXH64 hash it is checked against.
/// </summary>
public sealed class ModificationArchive
{
	public required string File { get; set; }
	
	public long Size { get; set; }
	
	public string Hash { get; set; } = string.Empty;
}
