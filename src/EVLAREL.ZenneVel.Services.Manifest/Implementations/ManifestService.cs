/*
 * Fetches the remote manifest from a list of mirror URLs, reads the local manifest from disk, and
 * compares the two by file path. The remote copy is cached in static fields behind a static
 * one-slot semaphore, so all instances share one cache that stays fresh for one minute.
 * GetManifestsDifference calls both loaders and returns the files to fetch and the files to
 * remove.
 */
using System.Linq;
using System.Net.Http.Json;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Models;
using EVLAREL.ZenneVel.Common;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Manifest.Implementations;

public class ManifestService : IManifestService
{
	/// <summary>
	/// A fresh cache hit skips the network entirely; failed downloads are not cached, so the next
	/// call tries the mirrors again.
	/// </summary>
	private static readonly TimeSpan ServerManifestLifetime = TimeSpan.FromMinutes(1);
	private static readonly SemaphoreSlim ServerManifestLock = new(1, 1);
	private HttpClient _httpClient;
	private ILogger<IManifestService> _logger;

	private static Models.Manifest? _serverManifest;
	private static DateTime _serverManifestLoadedAt;
	private readonly ApplicationPaths _applicationPaths;

	public ManifestService(HttpClient httpClient, ILogger<IManifestService> logger)
	{
		_httpClient = httpClient;
		_logger = logger;
		_applicationPaths = new ApplicationPaths();
	}

	public async Task<Models.Manifest?> GetServerManifestAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		// The lock is held for the whole download, so concurrent callers wait and then reuse the
		// cached result instead of downloading in parallel.
		await ServerManifestLock.WaitAsync(cancellationToken);
		try
		{
			if (_serverManifest != null && DateTime.UtcNow - _serverManifestLoadedAt < ServerManifestLifetime)
				return _serverManifest;

			DateTime startedAt = DateTime.UtcNow;
			Models.Manifest? serverManifest = await DownloadServerManifestAsync(cancellationToken);

			if (serverManifest != null)
			{
				_serverManifest = serverManifest;
				_serverManifestLoadedAt = DateTime.UtcNow;
				_logger.LogInformation("Серверный манифест загружен за {Seconds:0.0} с", (DateTime.UtcNow - startedAt).TotalSeconds);
			}

			return serverManifest;
		}
		finally
		{
			ServerManifestLock.Release();
		}
	}

	private async Task<Models.Manifest?> DownloadServerManifestAsync(CancellationToken cancellationToken)
	{
		Exception? lastError = null;

		// Mirrors are tried in order; the first non-null manifest is returned and later mirrors
		// are not contacted.
		foreach (string manifestUri in ResourceMirrorUrls.GetManifestUrls())
		{
			try
			{
				Models.Manifest? serverManifest = await _httpClient.GetFromJsonAsync<Models.Manifest>(manifestUri, cancellationToken);

				if (serverManifest != null)
					return serverManifest;

				_logger.LogWarning("Сервер вернул пустой манифест: {ManifestUri}", manifestUri);
			}
			catch (OperationCanceledException)
			{
				// A cancellation not caused by the caller's token, such as an HttpClient timeout,
				// moves on to the next mirror; timeouts are not stored in lastError, so if every
				// mirror times out the final error has no message.
				if (cancellationToken.IsCancellationRequested)
					throw;

				_logger.LogWarning("Таймаут запроса к зеркалу: {Uri}", manifestUri);
			}
			catch (Exception ex)
			{
				lastError = ex;
				_logger.LogWarning("Не удалось запросить манифест с {ManifestUri} | {Message}", manifestUri, ex.Message);
			}
		}

		if (lastError != null)
			_logger.LogError("Не удалось запросить манифест ни с одного зеркала | {Message}", lastError.Message);
		else
			_logger.LogError("Не удалось запросить манифест ни с одного зеркала");

		return null;
	}

	public async Task<Models.Manifest?> GetClientManifestAsync(CancellationToken cancellationToken = default(CancellationToken))
	{
		string manifestFile = _applicationPaths.GetManifestFilePath();
		
		if (!File.Exists(manifestFile))
		{
			_logger.LogError("Отсутствует локальный файл манифеста");
			return null;
		}

		try
		{
			using var reader = new StreamReader(manifestFile);

			var options = new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = false
			};

			// Property names must match exactly; any exception, including cancellation or a
			// missing required property, is logged and returned as null.
			return await JsonSerializer.DeserializeAsync<Models.Manifest>(reader.BaseStream, options, cancellationToken);
		}
		catch
		{
			_logger.LogError("Не удалось десериализовать файл манифеста.");
			return null;
		}
	}

	public async Task<(List<PayloadFile> toDownload, List<PayloadFile> toDelete)> GetManifestsDifference()
	{
		Models.Manifest? serverManifest = await GetServerManifestAsync(CancellationToken.None);
		if (serverManifest is null)
		{
			// Both manifests must load; a null from either loader becomes an
			// ArgumentNullException, never an empty difference.
			throw new ArgumentNullException(nameof(serverManifest), "Не удалось получить серверный файл манифеста.");
		}
		
		Models.Manifest? clientManifest = await GetClientManifestAsync(CancellationToken.None);
		if (clientManifest is null)
		{
			throw new ArgumentNullException(nameof(clientManifest), "Не удалось получить клиентский файл манифеста.");
		}

		// Paths are matched case-insensitively, so two entries whose paths differ only in case
		// make ToDictionary throw.
		Dictionary<string, PayloadFile> clientFiles =
			clientManifest.PayloadFiles.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

		Dictionary<string, PayloadFile> serverFiles =
			serverManifest.PayloadFiles.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);

		List<PayloadFile> toDownload = [];

		// Сервер -> клиент
		foreach (PayloadFile serverFile in serverFiles.Values)
		{
			if (!clientFiles.TryGetValue(serverFile.Path, out PayloadFile? clientFile))
			{
				// файла нет у клиента
				toDownload.Add(serverFile);
				continue;
			}

			// Example: server a.dll with size 10 and hash "AB", client A.DLL with size 10 and hash
			// "ab" give the same key, equal sizes and hashes equal ignoring case, so nothing is
			// queued; a server size of 12 would queue it.
			if (serverFile.Size != clientFile.Size
			    || !string.Equals(serverFile.Hash, clientFile.Hash, StringComparison.OrdinalIgnoreCase))
			{
				// файл отличается
				toDownload.Add(serverFile);
			}
		}

		List<PayloadFile> toDelete = [];

		// Клиент -> сервер
		foreach (PayloadFile clientFile in clientFiles.Values)
		{
			// Presence alone decides deletion; size and hash play no part here.
			if (!serverFiles.ContainsKey(clientFile.Path))
			{
				toDelete.Add(clientFile);
			}
		}

		return (toDownload, toDelete);
	}
}
