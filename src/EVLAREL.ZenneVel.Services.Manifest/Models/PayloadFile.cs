/*
 * One manifest entry with path, size, hash and category; Type defaults to Game when not set.
 */
using EVLAREL.ZenneVel.Services.Manifest.Types;

namespace EVLAREL.ZenneVel.Services.Manifest.Models;

public class PayloadFile
{
	public string Path { get; set; }

	public long Size { get; set; }

	public string Hash { get; set; }

	public ManifestFileType Type { get; set; } = ManifestFileType.Game;
}
