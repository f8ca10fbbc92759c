/*
 * Copies the saved originals of touched files from the mod's backup folder back over their paths
 * in the game directory. It returns early when there are no touched files or no backup folder. It
 * skips entries without a backup, creates missing destination folders, and checks cancellation
 * before each file. Rollback does nothing.
 */
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг возвращения файлов, затронутых модификацией,
/// в неизменённое состояние.
/// </summary>
public class RestoreTouchedFilesStep : IModificationStep
{
	public Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		if (context.TouchedFiles.Count == 0)
		{
			return Task.CompletedTask;
		}
		
		context.Logger?.LogInformation("Возвращение затронутых файлов модификацией {ModName}",
			context.Modification.Manifest.Title);
		
		var backupRoot = Path.Combine(context.CachePath, context.Modification.Manifest.Id, "backup");
		if (!IsInsideDirectory(context.CachePath, backupRoot))
		{
			throw new InvalidOperationException($"Путь {backupRoot} выходит за пределы директории кэша.");
		}
		
		if (!Directory.Exists(backupRoot))
		{
			return Task.CompletedTask;
		}
		
		// Each relative path is joined to both roots the same way, e.g. data\x.pak maps
		// backup\data\x.pak to the game's data\x.pak.
		foreach (var relPath in context.TouchedFiles)
		{
			token.ThrowIfCancellationRequested();
			
			var src = Path.Combine(backupRoot, relPath);
			var dest = Path.Combine(context.GamePath, relPath);
			
			if (!File.Exists(src))
			{
				continue;
			}
			
			var destDir = Path.GetDirectoryName(dest);
			if (destDir != null && !Directory.Exists(destDir))
			{
				Directory.CreateDirectory(destDir);
			}
			
			// Overwrite is on because the mod's version of the file may still occupy the path.
			File.Copy(src, dest, true);
		}
		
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
