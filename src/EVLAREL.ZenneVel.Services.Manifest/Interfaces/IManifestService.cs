/*
 * Declares loading of the remote and local manifests, both cancellable with nullable results, and
 * a comparison that returns the files to download and the files to delete.
 */
using EVLAREL.ZenneVel.Services.Manifest.Models;
using Manifest = EVLAREL.ZenneVel.Services.Manifest.Models.Manifest;

namespace EVLAREL.ZenneVel.Services.Manifest.Interfaces;

public interface IManifestService
{
	public Task<Models.Manifest?> GetServerManifestAsync(CancellationToken cancellationToken = default(CancellationToken));

	public Task<Models.Manifest?> GetClientManifestAsync(CancellationToken cancellationToken = default(CancellationToken));

	public Task<(List<PayloadFile> toDownload, List<PayloadFile> toDelete)> GetManifestsDifference();
}
