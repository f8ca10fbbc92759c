namespace EVLAREL.ZenneVel.Services.Modification.Models;

public sealed class InstalledModEntry
{
	public required ModificationManifest Manifest { get; set; }
	
	/// <summary>
	/// Файлы, установленные модификацией.
	/// </summary>
	public IReadOnlyList<string> Files { get; set; } = [];
	
	/// <summary>
	/// Файлы игры, изменённые модификацией.
	/// </summary>
	public HashSet<string> TouchedFiles { get; set; } = [];
	
	public bool IsEnabled { get; set; }
	
	/// <summary>
	/// Превью, относительно директории кэша модификаций.
	/// </summary>
	public string? ImagePath { get; set; }
}
