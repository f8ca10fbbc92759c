/*
 * Manifest model with two required version strings and its payload file entries.
 */
namespace EVLAREL.ZenneVel.Services.Manifest.Models;

public class Manifest
{
	public required string LauncherVersion { get; set; }

	public required string PayloadVersion { get; set; }
	
	public IEnumerable<PayloadFile> PayloadFiles { get; set; }
}
