/*
 * Installs, uninstalls and reinstalls mods by filling a ModOperationContext and running a fixed
 * list of steps through RunStepsAsync. If a step throws, RunStepsAsync rolls back every step it
 * started, newest first, and then rethrows. An install first fetches the mod list from the
 * mirrors, and the dependency step is given this service and the store. An uninstall starts from
 * the stored entry, whose file lists go into the context for the removal and restore steps. The
 * mod list comes from the first mirror that answers, with each mod's preview, and update detection
 * compares installed versions with the server's.
 */
using System.Net.Http.Json;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Data;
using EVLAREL.ZenneVel.Services.Modification.Implementations.Steps;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Models;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using Microsoft.Extensions.Logging;
using ModOperationContext = EVLAREL.ZenneVel.Services.Modification.Data.ModOperationContext;

namespace EVLAREL.ZenneVel.Services.Modification.Implementations;

/// <summary>
/// Устанавливает и удаляет модификации, выполняя шаги по порядку;
/// при ошибке выполненные шаги откатываются в обратном порядке.
/// </summary>
public sealed class ModificationService : IModificationService
{
	/// <summary>
	/// Read from each mirror's mods folder; the preview lives under a folder named after the mod
	/// id.
	/// </summary>
	private const string INDEX_FILE = "index.json";
	private const string PREVIEW_FILE = "preview.jpg";
	
	private readonly HttpClient _httpClient;
	private readonly IInstalledModsStore _store;
	private readonly IUserSettingsService _userSettingsService;
	private readonly IDownloaderService _downloaderService;
	private readonly IGameExtractorService _extractorService;
	private readonly IManifestService _manifestService;
	private readonly ILogger<IModificationService> _logger;
	/// <summary>
	/// Computed once in the constructor and shared by the install and uninstall contexts.
	/// </summary>
	private readonly string _cachePath;
	
	public ModificationService(
		HttpClient httpClient,
		IInstalledModsStore store,
		IUserSettingsService userSettingsService,
		IDownloaderService downloaderService,
		IGameExtractorService extractorService,
		IManifestService manifestService,
		ILogger<IModificationService> logger)
	{
		_httpClient = httpClient;
		_store = store;
		_userSettingsService = userSettingsService;
		_downloaderService = downloaderService;
		_extractorService = extractorService;
		_manifestService = manifestService;
		_logger = logger;
		_cachePath = Path.Combine(new ApplicationPaths().GetCacheFolderPath(), InstalledModsStore.MODS_FOLDER);
	}
	
	public async Task InstallAsync(ModificationInformation modification, Action<string, double> progress,
		CancellationToken cancellationToken)
	{
		// The mod list is fetched before any step runs, which includes one preview request per
		// listed mod; the processing set starts with just the requested mod's id.
		var options = new InstallOperationOptions
		{
			Modification = modification,
			AvailableMods = await GetAvailableModsAsync(cancellationToken),
			Progress = progress,
			ProcessingModIds = [modification.Manifest.Id],
		};
		
		// The cast is needed because InstallCoreAsync is implemented explicitly.
		await ((IModificationService)this).InstallCoreAsync(options, cancellationToken);
	}
	
	/// <summary>
	/// Takes ready options, so a caller that already holds the mod list and processing ids does not
	/// fetch them again; GamePath is read from settings on each call.
	/// </summary>
	Task IModificationService.InstallCoreAsync(InstallOperationOptions options, CancellationToken cancellationToken)
	{
		var context = new ModOperationContext
		{
			Modification = options.Modification,
			AvailableMods = options.AvailableMods,
			ProcessingModIds = options.ProcessingModIds,
			GamePath = _userSettingsService.UserSettings.GamePath,
			CachePath = _cachePath,
			Logger = _logger,
			DownloadProgress = options.Progress,
		};
		
		// Order matters: dependencies, download, hash check, extract, copy into the game, then
		// cache. If the integrity check throws, RunStepsAsync rolls back IntegrityCheckStep, then
		// DownloadStep, then InstallDependenciesStep.
		return RunStepsAsync(context, cancellationToken,
			new InstallDependenciesStep(this, _store),
			new DownloadStep(_downloaderService),
			new IntegrityCheckStep(),
			new ExtractStep(_extractorService),
			new CopyStep(_manifestService),
			new CacheStep(_store));
	}
	
	public async Task UninstallAsync(string modId, CancellationToken cancellationToken)
	{
		// An id that is not in the store throws here, before any step runs, so there is nothing to
		// roll back.
		var entry = await _store.GetAsync(modId, cancellationToken)
			?? throw new InvalidOperationException($"Модификация {modId} не установлена.");
		
		var context = new ModOperationContext
		{
			Modification = new ModificationInformation { Manifest = entry.Manifest },
			Files = entry.Files,
			TouchedFiles = entry.TouchedFiles,
			GamePath = _userSettingsService.UserSettings.GamePath,
			CachePath = _cachePath,
			Logger = _logger,
		};
		
		await RunStepsAsync(context, cancellationToken,
			new RemoveStep(_store),
			new RestoreTouchedFilesStep(),
			new RemoveCacheStep());
	}
	
	public async Task ReinstallAsync(ModificationInformation modification, Action<string, double> progress,
		CancellationToken cancellationToken)
	{
		// The uninstall fully completes before the install starts, and this method does not undo
		// it if the install then fails.
		await UninstallAsync(modification.Manifest.Id, cancellationToken);
		await InstallAsync(modification, progress, cancellationToken);
	}
	
	/// <summary>
	/// Список модификаций с первого ответившего зеркала, с превью, если оно есть.
	/// </summary>
	public async Task<IReadOnlyList<ModificationInformation>> GetAvailableModsAsync(
		CancellationToken cancellationToken = default)
	{
		// Mirrors are tried in the order they are returned, and the first one that succeeds ends
		// the loop.
		foreach (var url in ResourceMirrorUrls.GetModsFileUrls(INDEX_FILE))
		{
			try
			{
				// A null JSON body becomes an empty list, which still counts as success and
				// returns no mods.
				var manifests = await _httpClient.GetFromJsonAsync<List<ModificationManifest>>(url, cancellationToken) ?? [];
				var mods = new List<ModificationInformation>();
				foreach (var manifest in manifests)
				{
					mods.Add(new ModificationInformation
					{
						Manifest = manifest,
						ImageBytes = await GetPreviewAsync(manifest.Id, cancellationToken),
					});
				}
				
				return mods;
			}
			catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
			{
				// The exception filter lets exceptions pass out of the loop once the token is
				// cancelled, so only non-cancellation failures are logged and skipped.
				_logger.LogWarning("Не удалось получить список модификаций с {Url} | {Message}", url, ex.Message);
			}
		}
		
		_logger.LogError("Не удалось получить список модификаций ни с одного зеркала");
		// When every mirror fails, the result is an empty list rather than an exception.
		return [];
	}
	
	public async Task<int> GetModsForUpdatesCountAsync()
	{
		var serverMods = await GetAvailableModsAsync();
		var installedMods = await _store.GetAllAsync(CancellationToken.None);
		// Uses an uncancellable token for both reads; the count is the number of server manifests
		// CompareModsForUpdates returns.
		return CompareModsForUpdates(serverMods.Select(m => m.Manifest).ToList(), installedMods.ToList()).Count;
	}
	
	/// <summary>
	/// Серверные манифесты установленных модификаций, версия которых отличается.
	/// </summary>
	public IReadOnlyCollection<ModificationManifest> CompareModsForUpdates(
		List<ModificationManifest> serverMods,
		List<InstalledModEntry> installedMods)
	{
		// A server mod is returned when any installed entry has its id and a version string that
		// is not equal to it, so a lower server version also counts. For example, server a 2.0, b
		// 1.0, c 1.0 against installed a 1.0, b 1.0 returns only a.
		return serverMods
			.Where(server => installedMods.Any(installed =>
				installed.Manifest.Id == server.Id && installed.Manifest.Version != server.Version))
			.ToList();
	}
	
	private async Task<byte[]?> GetPreviewAsync(string modId, CancellationToken cancellationToken)
	{
		// A non-success status moves on to the next mirror, and null is returned when none has the
		// preview. Request exceptions are not caught here.
		foreach (var url in ResourceMirrorUrls.GetModsFileUrls(modId + "/" + PREVIEW_FILE))
		{
			using var response = await _httpClient.GetAsync(url, cancellationToken);
			if (response.IsSuccessStatusCode)
			{
				return await response.Content.ReadAsByteArrayAsync(cancellationToken);
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Шаг, бросивший исключение, откатывается вместе с уже выполненными, начиная с последнего.
	/// </summary>
	private async Task RunStepsAsync(ModOperationContext context, CancellationToken cancellationToken,
		params IModificationStep[] steps)
	{
		// Holds the steps in start order, so popping yields the newest step first.
		var started = new Stack<IModificationStep>();
		try
		{
			foreach (var step in steps)
			{
				// The step is pushed before it executes, so the step that throws is rolled back
				// along with the earlier ones.
				started.Push(step);
				await step.ExecuteAsync(context, cancellationToken);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError("Операция с модификацией {Mod} прервана | {Message}", context.Modification.Manifest.Id, ex.Message);
			while (started.TryPop(out var step))
			{
				// Rollbacks get no cancellation token. If a rollback throws, the remaining
				// rollbacks are skipped and that exception replaces the original one.
				await step.RollbackAsync(context);
			}
			
			throw;
		}
	}
}
