/*
 * Deletes the mod's whole cache folder, including its backup subfolder, after checking that the
 * folder lies inside the cache root. An absent folder is ignored, and rollback does nothing.
 */
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

public class RemoveCacheStep : IModificationStep
{
	public Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		var cacheDirectory = Path.Combine(context.CachePath, context.Modification.Manifest.Id);
		if (!IsInsideDirectory(context.CachePath, cacheDirectory))
		{
			throw new InvalidOperationException($"Путь {cacheDirectory} выходит за пределы директории кэша.");
		}
		
		// Once this runs the backups of touched files are gone, so it has to come after any
		// restore of those files.
		if (Directory.Exists(cacheDirectory)) Directory.Delete(cacheDirectory, recursive: true);
		return Task.CompletedTask;
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		return Task.CompletedTask;
	}
	
	private static bool IsInsideDirectory(string baseDirectory, string path)
	{
		var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
		if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}
}
