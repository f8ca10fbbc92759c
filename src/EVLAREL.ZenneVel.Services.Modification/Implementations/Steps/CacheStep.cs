/*
 * Records a freshly installed mod in the installed-mods store once its files are in place. It
 * builds an entry from the manifest and the file lists that earlier steps left on the shared
 * context, and marks it enabled. When the mod carries image bytes, it writes them as a preview
 * under the mod's cache folder and stores that path relative to the cache root. Rollback does
 * nothing.
 */
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Models;
using Microsoft.Extensions.Logging;
using ModOperationContext = EVLAREL.ZenneVel.Services.Modification.Data.ModOperationContext;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг кэширования данных установленного мода:
/// сохранение манифеста, превью и сведений о файлах.
/// </summary>
internal sealed class CacheStep : IModificationStep
{
	private readonly IInstalledModsStore _store;
	
	public CacheStep(IInstalledModsStore store)
	{
		_store = store;
	}
	
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		context.Logger?.LogInformation("Кэширование данных загруженного мода.");
		
		// Files and TouchedFiles are taken straight from the context, so they hold whatever the
		// extract and copy steps put there by this point.
		var cache = new InstalledModEntry()
		{
			Manifest = context.Modification.Manifest,
			Files = context.Files,
			TouchedFiles = context.TouchedFiles,
			IsEnabled = true,
		};
		
		if (context.Modification.ImageBytes != null)
		{
			var previewPath = Path.Combine(context.CachePath, context.Modification.Manifest.Id,
				context.Modification.Manifest.Id + ".jpg");
			
			if (!IsInsideDirectory(context.CachePath, previewPath))
			{
				throw new InvalidOperationException($"Путь {previewPath} выходит за пределы директории кэша.");
			}
			
			await File.WriteAllBytesAsync(previewPath, context.Modification.ImageBytes, token);
			// Stored relative to the cache root, e.g. cache root C:\cache and id abc give
			// abc\abc.jpg.
			cache.ImagePath = Path.GetRelativePath(context.CachePath, previewPath);
		}
		
		await _store.AddOrUpdateAsync(cache, token);
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		return Task.CompletedTask;
	}
	
	/// <summary>
	/// A separator is appended to the root before the prefix test, so with root C:\cache a path
	/// C:\cache2\x is rejected while C:\cache\x passes; letter case is ignored.
	/// </summary>
	private static bool IsInsideDirectory(string baseDirectory, string path)
	{
		var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
		if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}
}
