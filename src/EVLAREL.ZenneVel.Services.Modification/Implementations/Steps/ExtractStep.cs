/*
 * Unpacks the downloaded archive into a folder named after the mod id inside the cache, then
 * deletes the archive. Every entry the extractor reports through its progress callback is
 * collected, and that list becomes context.Files for the later steps. The target folder is kept in
 * an instance field so rollback can delete it, which ties rollback to the same instance that
 * executed.
 */
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;

/// <summary>
/// Шаг распаковки архива модификации во временную директорию.
/// </summary>
internal sealed class ExtractStep : IModificationStep
{
	private readonly IGameExtractorService _extractorService;
	/// <summary>
	/// context.Files is set to this very list, not a copy.
	/// </summary>
	private readonly List<string> _files;
	private string? _tempDirectory;
	
	public ExtractStep(IGameExtractorService extractorService)
	{
		_extractorService = extractorService;
		_files = [];
	}
	
	public async Task ExecuteAsync(ModOperationContext context, CancellationToken token)
	{
		var source = Path.Combine(context.CachePath, context.Modification.Manifest.Archive.File);
		
		context.Logger?.LogInformation("Начинаем распаковку мода {ModName}", context.Modification.Manifest.Title);
		
		var tempDirectory = Path.Combine(context.CachePath, context.Modification.Manifest.Id);
		if (!IsInsideDirectory(context.CachePath, source) || !IsInsideDirectory(context.CachePath, tempDirectory))
		{
			throw new InvalidOperationException("Путь модификации выходит за пределы директории кэша.");
		}
		
		_tempDirectory = tempDirectory;
		if (!Directory.Exists(_tempDirectory)) Directory.CreateDirectory(_tempDirectory);
		
		await _extractorService.ExtractArchiveAsync(source, _tempDirectory, Progress, needVerify: false, token);
		
		// Assigned only after extraction completes, so a failed extraction leaves context.Files
		// unchanged.
		context.Files = _files;
		File.Delete(source);
	}
	
	public Task RollbackAsync(ModOperationContext context)
	{
		context.Logger?.LogInformation("Rollback распаковки модификации {ModName}", context.Modification.Manifest.Title);
		
		// Directory.Exists returns false for null, so rolling back before Execute set the folder
		// does nothing.
		if (Directory.Exists(_tempDirectory)) Directory.Delete(_tempDirectory, recursive: true);
		return Task.CompletedTask;
	}
	
	private void Progress(string entry, double progress)
	{
		_files.Add(entry);
	}
	
	private static bool IsInsideDirectory(string baseDirectory, string path)
	{
		var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
		if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}
	
}
