using System.Collections.Generic;
using EVLAREL.ZenneVel.Models;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Models;

/// <summary>
/// Represents a context for a mod operation, containing all necessary information and files.
/// </summary>
public sealed class ModOperationContext
{
    /// <summary>
    /// Gets or sets the tracker of touched files during operations.
    /// </summary>
    public HashSet<string> TouchedFiles { get; set; } = [];
    /// <summary>
    /// Gets or sets the list of file paths to operate on.
    /// </summary>
    public IReadOnlyList<string> Files { get; set; } = [];

    /// <summary>
    /// Gets or sets the modification information.
    /// </summary>
    public required ModificationInformation Modification { get; set; }
    /// <summary>
    /// Gets or sets the game installation path.
    /// </summary>
    public string? GamePath { get; set; }
    /// <summary>
    /// Gets or sets the cache directory path for mods.
    /// </summary>
    public string? CachePath { get; set; }
    /// <summary>
    /// Gets or sets the logger instance for logging mod operations.
    /// </summary>
    public ILogger? Logger { get; set; }
}
