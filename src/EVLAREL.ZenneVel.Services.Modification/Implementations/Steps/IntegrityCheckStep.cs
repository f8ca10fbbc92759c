/*
 * Checks the downloaded archive against the manifest by computing its size and xxHash and
 * comparing both with the recorded values. Any mismatch throws, and rollback deletes the archive
 * from the cache.
 */
using EVLAREL.ZenneVel.Common.Helpers.Hash;
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг проверки целостности архива, загруженного
/// для установки модификации.
/// </summary>
internal sealed class IntegrityCheckStep : IModificationStep
{
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		context.Logger?.LogInformation("Проверка целостности загруженного архива {ArchiveName}",
			context.Modification.Manifest.Archive.File);
		
		var archivePath = Path.Combine(context.CachePath, context.Modification.Manifest.Archive.File);
		// A file name that resolves outside the cache root stops the step before any file is read.
		if (!IsInsideDirectory(context.CachePath, archivePath))
		{
			throw new InvalidOperationException($"Путь {archivePath} выходит за пределы директории кэша.");
		}
		
		var (size, hash) = await FileHashCalculator.ComputeXxHashAndSizeAsync(archivePath, token);
		
		// Both size and hash must match; the hash comparison ignores case, so hash strings that
		// differ only in letter case are equal.
		if (size != context.Modification.Manifest.Archive.Size ||
			!string.Equals(hash, context.Modification.Manifest.Archive.Hash, StringComparison.OrdinalIgnoreCase))
		{
			throw new ArgumentException("Загруженный файл повреждён.");
		}
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		context.Logger?.LogInformation("Удаление повреждённого файла {ArchiveName}",
			context.Modification.Manifest.Archive.File);
		
		var archivePath = Path.Combine(context.CachePath, context.Modification.Manifest.Archive.File);
		// The file is deleted only when it exists inside the cache, so rollback after a missing
		// download does nothing.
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
