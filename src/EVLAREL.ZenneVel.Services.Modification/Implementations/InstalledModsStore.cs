/*
 * Keeps the list of installed mods as one JSON file in the mods folder of the launcher cache. A
 * static semaphore serialises reads and read-modify-write updates, so concurrent calls through any
 * instance never interleave, and each update rewrites the whole file. Entries are matched by their
 * manifest Id.
 */
using System.Text.Json;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Models;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations;

/// <summary>
/// Хранит сведения об установленных модификациях одним файлом
/// в директории кэша модификаций.
/// </summary>
public sealed class InstalledModsStore : IInstalledModsStore
{
	/// <summary>
	/// Директория кэша модификаций внутри кэша лаунчера.
	/// </summary>
	public const string MODS_FOLDER = "mods";
	
	private const string STORE_FILE = "installed_mods.json";
	
	/// <summary>
	/// Static, so all instances share it; every instance also points at the same file path.
	/// </summary>
	private static readonly SemaphoreSlim Lock = new(1, 1);
	
	private readonly string _filePath;
	
	public InstalledModsStore()
	{
		var folder = Path.Combine(new ApplicationPaths().GetCacheFolderPath(), MODS_FOLDER);
		Directory.CreateDirectory(folder);
		_filePath = Path.Combine(folder, STORE_FILE);
	}
	
	public async Task<IReadOnlyList<InstalledModEntry>> GetAllAsync(CancellationToken token)
	{
		await Lock.WaitAsync(token);
		try
		{
			return await ReadAsync(token);
		}
		finally
		{
			Lock.Release();
		}
	}
	
	public async Task<InstalledModEntry?> GetAsync(string modId, CancellationToken token)
	{
		var entries = await GetAllAsync(token);
		// The first entry with that id, or null when none matches.
		return entries.FirstOrDefault(e => e.Manifest.Id == modId);
	}
	
	public Task AddOrUpdateAsync(InstalledModEntry entry, CancellationToken token)
		=> UpdateAsync(entries =>
		{
			// Removing before adding keeps at most one entry per id; the updated entry moves to
			// the end of the list.
			entries.RemoveAll(e => e.Manifest.Id == entry.Manifest.Id);
			entries.Add(entry);
		}, token);
	
	public Task RemoveAsync(string modId, CancellationToken token)
		=> UpdateAsync(entries => entries.RemoveAll(e => e.Manifest.Id == modId), token);
	
	/// <summary>
	/// Runs without cancellation; an unknown id leaves the entries unchanged, but the file is still
	/// rewritten.
	/// </summary>
	public Task SetModState(string modId, bool state)
		=> UpdateAsync(entries =>
		{
			foreach (var entry in entries.Where(e => e.Manifest.Id == modId))
			{
				entry.IsEnabled = state;
			}
		}, CancellationToken.None);
	
	private async Task UpdateAsync(Action<List<InstalledModEntry>> change, CancellationToken token)
	{
		await Lock.WaitAsync(token);
		try
		{
			var entries = await ReadAsync(token);
			change(entries);
			await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(entries), token);
		}
		finally
		{
			Lock.Release();
		}
	}
	
	private async Task<List<InstalledModEntry>> ReadAsync(CancellationToken token)
	{
		if (!File.Exists(_filePath))
		{
			// No file yet means nothing is installed; a JSON null below also gives an empty list.
			return [];
		}
		
		await using var stream = File.OpenRead(_filePath);
		return await JsonSerializer.DeserializeAsync<List<InstalledModEntry>>(stream, cancellationToken: token) ?? [];
	}
}
