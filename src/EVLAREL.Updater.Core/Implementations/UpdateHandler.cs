/*
 * Checks whether the launcher or the game files need an update, records which files to update or
 * delete in the verify cache, fetches update text from mirrors, and starts the external updater
 * process. IsNeedUpdate builds an UpdateKind flag value from two comparisons: the server
 * manifest's launcher version against the client's, and the server payload version against the one
 * stored in the cache. UpdateLauncherVerify writes the manifest difference and the server payload
 * version into that cache. RunUpdater finds the updater through EnsureUpdaterPath and passes it
 * the launcher path and the kind.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Models;
using EVLAREL.ZenneVel.Services.Manifest.Types;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;
using EVLAREL.Updater.Core.Data;
using EVLAREL.Updater.Core.Interfaces;
using EVLAREL.Updater.Core.Types;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http.Json;

namespace EVLAREL.Updater.Core.Implementations;

public class UpdateHandler : IUpdateHandler
{
    private readonly HttpClient _httpClient;
    private readonly IVerifyCacheService _verifyCacheService;
    private readonly IManifestService _manifestService;
    private readonly ILogger<IUpdateHandler> _logger;

    public UpdateHandler(
        HttpClient httpClient,
        IVerifyCacheService verifyCacheService,
        IManifestService manifestService,
        ILogger<IUpdateHandler> logger)
    {
        _httpClient = httpClient;
        _verifyCacheService = verifyCacheService;
        _manifestService = manifestService;
        _logger = logger;
    }

    /// <summary>
    /// Looks up the updater location through ApplicationPaths and throws ArgumentException when no
    /// file exists there, so RunUpdater never tries to start a missing executable.
    /// </summary>
    public string EnsureUpdaterPath()
    {
        var appPaths = new ApplicationPaths();
        var updaterPath = appPaths.GetUpdaterPath();

        if (File.Exists(updaterPath))
        {
            return updaterPath;
        }

        throw new ArgumentException("Не удалось найти файл апдейтера.");
    }

    /// <summary>
    /// If the server manifest can't be fetched, this throws. If either version string fails to
    /// parse, it logs an error and returns None along with the raw server launcher version string.
    /// </summary>
    public async Task<(string serverVersion, UpdateKind updateKind)> IsNeedUpdate(
        string launcherAppVersion,
        CancellationToken cancellationToken = default)
    {
        var serverManifest = await _manifestService.GetServerManifestAsync(cancellationToken);
        if (serverManifest == null)
        {
            throw new ArgumentException("Не удалось получить серверный файл манифеста для проверки обновления.");
        }

        var updateKind = UpdateKind.None;

        if (!Version.TryParse(serverManifest.LauncherVersion, out var serverLauncherVersion))
        {
            _logger.LogError("Не удалось преобразовать серверную версию.");
            return (serverManifest.LauncherVersion, updateKind);
        }

        if (!Version.TryParse(launcherAppVersion, out var clientVersion))
        {
            _logger.LogError("Не удалось преобразовать клиентскую версию.");
            return (serverManifest.LauncherVersion, updateKind);
        }

        // Version compares component by component, so 1.10 is newer than 1.9. For example, server
        // 1.2.0 against client 1.1.5 sets Launcher, while an equal or older server version leaves
        // the flag clear.
        if (serverLauncherVersion > clientVersion)
        {
            updateKind |= UpdateKind.Launcher;
            _logger.LogInformation("Доступна новая версия лаунчера: {ServerVersion}. Текущая версия: {ClientVersion}", serverLauncherVersion, clientVersion);
        }

        var cache = await _verifyCacheService.GetAsync();
        // With no cache yet, or no client manifest for the updater to compare with the server's
        // (the game not downloaded yet), a payload update is never reported; only the launcher
        // version can raise a flag then.
        if (cache != null && serverManifest.PayloadVersion != cache.PayloadVersion
            && await _manifestService.GetClientManifestAsync(cancellationToken) != null)
        {
            // The payload check tests only whether the versions differ, so an older server payload
            // also sets the flag. With both flags set, the result is 3 (Launcher | Payload).
            updateKind |= UpdateKind.Payload;
            _logger.LogInformation("Доступна новая игры: {ServerVersion}. Текущая версия: {ClientVersion}", serverManifest.PayloadVersion, cache.PayloadVersion);
        }

        return (serverManifest.LauncherVersion, updateKind);
    }

    /// <summary>
    /// Copies each entry's path and stores its manifest type enum as a plain integer.
    /// </summary>
    private List<VerifyFile> ConvertToVerifyFileList(List<PayloadFile> payloadFiles)
    {
        return payloadFiles.Select(pf => new VerifyFile
        {
            FileType = (int)pf.Type,
            Path = pf.Path
        }).ToList();
    }

    /// <summary>
    /// Fetches the server manifest first and throws if it is absent. It then gets the difference
    /// between the manifests, logs each entry, and stores the result in the cache.
    /// </summary>
    public async Task UpdateLauncherVerify()
    {
        var manifest = await _manifestService.GetServerManifestAsync();
        if (manifest == null)
        {
            throw new ArgumentException("Не удалось получить серверный манифест.");
        }

        var (toUpdate, toDelete) = await _manifestService.GetManifestsDifference();

        foreach (var file in toUpdate)
        {
            _logger.LogInformation($"Need to update: {file.Type} | {file.Path}");
        }

        foreach (var file in toDelete)
        {
            _logger.LogInformation($"Need to delete: {file.Type} | {file.Path}");
        }

        _logger.LogInformation($"Total to update: {toUpdate.Count} | to delete: {toDelete.Count}");

        var toUpdateFiles = ConvertToVerifyFileList(toUpdate);
        // The manifest file itself is appended to the update list with the Launcher type, in
        // addition to the files that differ.
        toUpdateFiles.Add(new VerifyFile { FileType = (int)ManifestFileType.Launcher, Path = "evlarel_manifest.json" });
        var toDeleteFiles = ConvertToVerifyFileList(toDelete);

        // Files and ToDelete are replaced outright. PayloadVersion is set to the server's value,
        // which is the value IsNeedUpdate later compares against.
        await _verifyCacheService.UpdateAsync(cache =>
        {
            cache.PayloadVersion = manifest.PayloadVersion;
            cache.Files = toUpdateFiles;
            cache.ToDelete = toDeleteFiles;
        });

        _logger.LogInformation("[UPDATER]: Обновление файлов | PayloadVersion: " + manifest.PayloadVersion);
    }

    /// <summary>
    /// Tries each mirror URL in order and returns the first response that deserializes to a
    /// non-null UpdateInfo. It returns null once every mirror has failed.
    /// </summary>
    public async Task<UpdateInfo?> GetUpdateInfoAsync(CancellationToken cancellationToken)
    {
        Exception? lastError = null;

        foreach (var url in ResourceMirrorUrls.GetLauncherDataFileUrls(UpdateInfo.FILE_NAME))
        {
            try
            {
                // Each mirror gets its own 3-second limit, linked to the caller's token, so one
                // slow mirror can't stall the whole loop.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                var updateInfo = await _httpClient.GetFromJsonAsync<UpdateInfo>(url, linkedCts.Token);
                if (updateInfo != null)
                {
                    return updateInfo;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the caller is rethrown. A per-mirror timeout is only logged
                // before moving on, and it does not set lastError.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                _logger.LogWarning("Таймаут запроса к зеркалу: {Uri}", url);
            }
            catch (Exception ex)
            {
                lastError = ex;
                _logger.LogWarning("Не удалось запросить текст обновления с {Url} | {Message}", url, ex.Message);
            }
        }

        // When every mirror only timed out, lastError stays null and the log message carries no
        // exception text.
        if (lastError != null)
        {
            _logger.LogError("Не удалось запросить текст обновления ни с одного зеркала | {Message}", lastError.Message);
        }
        else
        {
            _logger.LogError("Не удалось запросить текст обновления ни с одного зеркала");
        }

        return null;
    }

    /// <summary>
    /// Throws through EnsureUpdaterPath if the updater is missing. updateKind is passed as its
    /// decimal string, so Launcher | Payload reaches the updater as "--kind 3".
    /// </summary>
    public bool RunUpdater(string launcherPath, int updateKind)
    {
        var updaterPath = EnsureUpdaterPath();

        var processStartInfo = new ProcessStartInfo
        {
            FileName = updaterPath,
            ArgumentList = { "--path", launcherPath, "--kind", updateKind.ToString() },
            RedirectStandardOutput = false,
            RedirectStandardError = false,
            UseShellExecute = true,
            CreateNoWindow = true
        };

        // Returns Process.Start's result; the Process object is released here, the updater runs on.
        using var process = new Process
        {
            StartInfo = processStartInfo
        };
        return process.Start();
    }
}
