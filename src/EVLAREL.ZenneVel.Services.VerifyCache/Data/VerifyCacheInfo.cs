/*
 * Persisted verification state, stored by integer MessagePack keys: the file queue, the files
 * waiting to be deleted, counters and flags that the cache service edits in place.
 */
using MessagePack;

namespace EVLAREL.ZenneVel.Services.VerifyCache.Data;

[MessagePackObject]
public class VerifyCacheInfo
{
    /// <summary>
    /// Keys start at 1, so no member uses key 0.
    /// </summary>
    [Key(1)]
    public List<VerifyFile> Files { get; set; } = [];

    [Key(2)]
    public DateTime LastCheckingTime { get; set; } = DateTime.MinValue;

    [Key(3)]
    public int FileCount { get; set; }

    [Key(4)]
    public string PayloadVersion { get; set; } = string.Empty;

    [Key(5)]
    public bool IsNeedGameIntegrity { get; set; }

    [Key(6)]
    public List<VerifyFile> ToDelete { get; set; } = [];

    [Key(7)]
    public bool WasShortcutCreated { get; set; }

    [Key(8)]
    public bool IsUpdateAccepted { get; set; }
}
