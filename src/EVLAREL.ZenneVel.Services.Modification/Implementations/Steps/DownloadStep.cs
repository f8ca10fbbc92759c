/*
 * Downloads the mod archive into the cache directory. The URL is the first mirror returned for the
 * mod id joined by a slash to the archive file name. The context's progress callback is given 0
 * before and 100 after the transfer, and is also handed to the downloader. Rollback deletes the
 * archive file from the cache root if it lies inside it.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг загрузки архива модификации из внешнего источника.
/// </summary>
internal sealed class DownloadStep : IModificationStep
{
	private readonly IDownloaderService _downloader;
	
	public DownloadStep(IDownloaderService downloader)
	{
		_downloader = downloader;
	}
	
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		// First() throws if no mirror URL is returned.
		var url = ResourceMirrorUrls.GetModsFileUrls(
			context.Modification.Manifest.Id + "/" +
			context.Modification.Manifest.Archive.File).First();
		
		context.Logger?.LogInformation("Начинаем загрузку модификации {ModName}", context.Modification.Manifest.Title);
		context.DownloadProgress?.Invoke("Начинаем загрузку", 0.0);
		
		await _downloader.DownloadFile(url, context.CachePath, context.DownloadProgress, token);
		
		context.DownloadProgress?.Invoke("Загрузка завершена", 100.0);
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		context.Logger?.LogInformation("Rollback загрузки модификации {ModName}", context.Modification.Manifest.Title);
		
		var archivePath = Path.Combine(context.CachePath, context.Modification.Manifest.Archive.File);
		// The containment test keeps an archive name such as ..\x from deleting a file outside the
		// cache.
		if (IsInsideDirectory(context.CachePath, archivePath) && File.Exists(archivePath))
		{
			File.Delete(archivePath);
		}
		
		return Task.CompletedTask;
	}
	
	private static bool IsInsideDirectory(string baseDirectory, string path)
	{
		var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
		if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}
}
