namespace EVLAREL.ZenneVel.Services.Modification.Models;

/// <summary>
/// A mod offered by the mirror: its manifest and, when the mirror has one, its preview.
/// </summary>
public sealed class ModificationInformation
{
	public required ModificationManifest Manifest { get; set; }
	
	public byte[]? ImageBytes { get; set; }
}
