/*
 * Identifies one queued file by path and type; equality and hashing compare both, so sets and
 * Union treat matching entries as one.
 */
using MessagePack;

namespace EVLAREL.ZenneVel.Services.VerifyCache.Data;

[MessagePackObject]
public class VerifyFile
{
    [Key(0)]
    public required string Path { get; set; }

    [Key(1)]
    public required int FileType { get; init; }

    public override bool Equals(object? obj) => obj is VerifyFile v && Path == v.Path && FileType == v.FileType;
    public override int GetHashCode()        => HashCode.Combine(Path, FileType);
}
