/*
 * Moves an extracted mod from its cache folder into the game directory and can undo the move.
 * Execute copies the folder tree recursively. Before a game file is overwritten, a path listed in
 * the client manifest is copied to the mod's backup folder and recorded in TouchedFiles. Then
 * everything in the mod's cache folder except backup is deleted. Rollback deletes the files in
 * Files, copies backups back over touched paths, and removes folders left empty.
 */
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг переноса файлов из временной директории
/// в директорию игрового клиента.
/// </summary>
internal sealed class CopyStep : IModificationStep
{
	private readonly IManifestService _manifestService;
	
	public CopyStep(IManifestService manifestService)
	{
		_manifestService = manifestService;
	}
	
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		context.Logger?.LogInformation("Перемещаем распакованные файлы в директорию игры.");
		
		var sourceDirectory = Path.Combine(context.CachePath, context.Modification.Manifest.Id);
		if (!IsInsideDirectory(context.CachePath, sourceDirectory))
		{
			throw new InvalidOperationException($"Путь {sourceDirectory} выходит за пределы директории кэша.");
		}
		
		// Copying must finish before the cleanup below deletes the source files.
		await CopyDirectoryContents(context, sourceDirectory, context.GamePath);
		
		// Очищаем кэш от временной папки:
		var entries = Directory.GetFileSystemEntries(sourceDirectory);
		foreach (var entry in entries)
		{
			// The backup folder is kept so the originals can be restored later.
			if (!Path.GetFileName(entry).Equals("backup", StringComparison.OrdinalIgnoreCase))
			{
				if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
				if (File.Exists(entry)) File.Delete(entry);
			}
		}
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		context.Logger?.LogInformation("Отмена перемещения файлов модификации в директорию игры.");
		
		// Удаляем файлы, которые были добавлены модификацией
		foreach (var relPath in context.Files)
		{
			string target = Path.Combine(context.GamePath, relPath);
			if (File.Exists(target))
			{
				// A touched path deleted here is brought back by the restore loop below.
				File.Delete(target);
			}
		}
		
		// Восстанавливаем файлы, которые были изменены модификацией
		var backupDir = Path.Combine(context.CachePath, context.Modification.Manifest.Id, "backup");
		foreach (var relPath in context.TouchedFiles)
		{
			var src = Path.Combine(backupDir, relPath);
			var dest = Path.Combine(context.GamePath, relPath);
			// A path without a backup file stays deleted.
			if (IsInsideDirectory(context.CachePath, src) && File.Exists(src))
			{
				var destDir = Path.GetDirectoryName(dest);
				if (destDir != null && !Directory.Exists(destDir))
				{
					Directory.CreateDirectory(destDir);
				}
				
				File.Copy(src, dest, true);
			}
		}
		
		// Очищаем игровую папку от пустых папок, созданных модификацией
		var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var relPath in context.Files)
		{
			string? dir = Path.GetDirectoryName(relPath);
			if (!string.IsNullOrEmpty(dir))
			{
				string full = Path.Combine(context.GamePath, dir);
				// Collects each ancestor below the game root, e.g. a\b\c.dds under G:\game adds
				// G:\game\a\b and G:\game\a.
				while (!string.IsNullOrEmpty(dir) && full.Length > context.GamePath.Length)
				{
					dirs.Add(full);
					dir = Path.GetDirectoryName(dir);
					full = Path.GetDirectoryName(full)!;
				}
			}
		}
		
		// Longest paths go first so a child is removed before its parent is tested; failures are
		// only logged.
		foreach (var dir in dirs.OrderByDescending(d => d.Length))
		{
			if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
			{
				try
				{
					Directory.Delete(dir, false);
				}
				catch (Exception ex)
				{
					context.Logger?.LogWarning(ex, "Не удалось удалить пустую директорию {Dir}", dir);
				}
			}
		}
		
		return Task.CompletedTask;
	}
	
	/// <summary>
	/// Copies depth-first, creating missing destination folders and skipping a subfolder named
	/// backup at every level.
	/// </summary>
	private async Task CopyDirectoryContents(ModOperationContext context, string source, string destination)
	{
		foreach (var file in Directory.GetFiles(source))
		{
			var destFile = Path.Combine(destination, Path.GetFileName(file));
			// The backup must come before the copy, or the saved file would already be the mod's
			// version.
			await SaveTouchedFiles(context, destFile);
			File.Copy(file, destFile, overwrite: true);
		}
		
		foreach (var dir in Directory.GetDirectories(source))
		{
			var destSubDir = Path.Combine(destination, Path.GetFileName(dir));
			
			if (!Path.GetFileName(dir).Equals("backup", StringComparison.OrdinalIgnoreCase))
			{
				if (!Directory.Exists(destSubDir))
				{
					Directory.CreateDirectory(destSubDir);
				}
				
				await CopyDirectoryContents(context, dir, destSubDir);
			}
		}
	}
	
	private static bool IsInsideDirectory(string baseDirectory, string path)
	{
		var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
		if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}
	
	/// <summary>
	/// The source parameter is the destination path in the game folder; with no client manifest
	/// nothing is backed up.
	/// </summary>
	private async Task SaveTouchedFiles(ModOperationContext context, string source)
	{
		var clientManifest = await _manifestService.GetClientManifestAsync(default);
		if (clientManifest == null)
		{
			return;
		}
		
		var originalFiles = clientManifest.PayloadFiles.Select(m => m.Path);
		var relativePath = Path.GetRelativePath(context.GamePath, source);
		var backupRoot = Path.Combine(context.CachePath, context.Modification.Manifest.Id, "backup");
		
		// Contains uses ordinal string equality, so separators and letter case must match the
		// manifest's paths.
		if (originalFiles.Contains(relativePath))
		{
			var backupPath = Path.Combine(backupRoot, relativePath);
			var backupDir = Path.GetDirectoryName(backupPath);
			if (backupDir != null && !Directory.Exists(backupDir))
			{
				Directory.CreateDirectory(backupDir);
			}

			context.TouchedFiles.Add(relativePath);
			File.Copy(source, backupPath, overwrite: true);
		}
	}
}
