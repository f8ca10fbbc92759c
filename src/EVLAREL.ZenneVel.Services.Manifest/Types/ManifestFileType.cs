/*
 * Payload file categories; Game, the first value, is PayloadFile's default.
 */
namespace EVLAREL.ZenneVel.Services.Manifest.Types;

public enum ManifestFileType
{
	Game,
	Launcher,
	Plugin,
	Driver
}
