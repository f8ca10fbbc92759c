using EVLAREL.ZenneVel.Services.Modification.Models;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Data;

public sealed class ModOperationContext
{
	/// <summary>
	/// Paths in Files and TouchedFiles are relative to GamePath. Backups of touched files sit under
	/// CachePath/{Manifest.Id}/backup with the same relative paths.
	/// </summary>
	public required ModificationInformation Modification { get; set; }
	
	/// <summary>
	/// Ids already handled in the current install chain. InstallDependenciesStep uses it to skip
	/// repeats and cycles.
	/// </summary>
	public HashSet<string> ProcessingModIds { get; init; } = [];
	
	public IReadOnlyList<ModificationInformation> AvailableMods { get; init; } =
		Array.Empty<ModificationInformation>();
	
	/// <summary>
	/// Файлы, установленные модификацией.
	/// </summary>
	public IReadOnlyList<string> Files
	{
		get;
		set;
	} = Array.Empty<string>();
	
	/// <summary>
	/// Файлы, которые были изменены модификацией.
	/// </summary>
	public HashSet<string> TouchedFiles
	{
		get;
		set;
	} = new HashSet<string>();
	
	/// <summary>
	/// Директория до игры.
	/// </summary>
	public string GamePath
	{
		get;
		set;
	}
	
	/// <summary>
	/// Директория кэша модификаций.
	/// </summary>
	public string CachePath
	{
		get;
		set;
	}
	
	public ILogger? Logger
	{
		get;
		set;
	}
	
	public Action<string, double>? DownloadProgress
	{
		get;
		set;
	}
}
