/*
 * Uninstalls a mod by deleting each file in context.Files from the game directory, pruning the
 * folders it leaves empty, and then removing the mod's entry from the store. Paths that resolve
 * outside the game directory are logged and skipped, and missing files are ignored. A failed
 * deletion is logged and rethrown. Cancellation is checked before each file.
 */
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг удаления файлов модификации из директории игры.
/// Удаляет все файлы, установленные модификацией, из директории игры.
/// Файлы, которые были изменёнными модификацией, восстанавливаются
/// из кэша.
/// </summary>
internal sealed class RemoveStep : IModificationStep
{
	private readonly IInstalledModsStore _store;
	
	public RemoveStep(IInstalledModsStore store)
	{
		_store = store;
	}
	
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		context.Logger?.LogInformation("Начинаем удаление модификации {ModName}", context.Modification.Manifest.Title);
		
		foreach (var file in context.Files)
		{
			token.ThrowIfCancellationRequested();
		
			var fullPath = Path.Combine(context.GamePath, file);
			if (!IsInsideDirectory(context.GamePath, fullPath))
			{
				context.Logger?.LogWarning("Попытка удалить файл вне папки игры: {Path}", fullPath);
				continue;
			}
		
			if (!File.Exists(fullPath)) continue;
			
			try
			{
				File.Delete(fullPath);
				
				var dir = Path.GetDirectoryName(fullPath);
				CleanupEmptyDirectories(dir);
			}
			catch (Exception ex)
			{
				context.Logger?.LogError("Не удалось удалить файл {Path}: {Message}", fullPath, ex.Message);
				throw;
			}
		}
		
		// Reached only when every listed file was handled, so the store keeps the entry after an
		// error or cancellation.
		await _store.RemoveAsync(context.Modification.Manifest.Id, token);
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
	
	/// <summary>
	/// Climbs upward while each folder is empty, e.g. deleting G:\game\a\b\c.dds removes b, then a
	/// if it is empty, and stops at the first folder that still has content.
	/// </summary>
	private void CleanupEmptyDirectories(string? directory)
	{
		while (!string.IsNullOrEmpty(directory) &&
			   Directory.Exists(directory) &&
			   Directory.GetFileSystemEntries(directory).Length == 0)
		{
			Directory.Delete(directory);
			directory = Path.GetDirectoryName(directory);
		}
	}
}
