/*
 * Runs one launcher step that brings game, driver, plugin and bin files in line with the verify
 * cache. Execute reads the cache, sets the update-accepted flag, deletes files marked for removal,
 * then tries the CEF asset archive. It maps the remaining files to server and local paths,
 * downloads them, checks them against the manifest and marks the valid ones complete in the cache.
 * CompleteUpdate then rereads the cache: an empty file list clears the flag and gives Completed,
 * otherwise the leftovers are logged and the outcome depends on whether the game exists. The
 * linked CancellationToken source is shared by preparation, the CEF update and the downloader, and
 * Cancel trips it.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Downloader.Data;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Types;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;
using Microsoft.Extensions.Logging;
using System.IO;

namespace EVLAREL.ZenneVel.Services.LauncherState.Implementations;

/// <summary>
/// Состояние загрузки
/// </summary>
public class DownloadingState : ILauncherState
{
    private ILogger<DownloadingState> _logger;
    private IVerifyCacheService _verifyCacheService;
    private IDownloaderService _downloaderService;
    private ICefAssetsService _cefAssetsService;
    private IGameCheckerService _gameCheckerService;
    private IUserSettingsService _userSettingsService;

    public string StateMessage { get; set; }
    public string AdditionalMessage { get; set; }
    public double Progress { get; set; }
    public string ActionText { get; }

    /// <summary>
    /// The step never pauses for the user, so the flow moves straight on to the next state after
    /// it.
    /// </summary>
    public bool IsAwaitingUserAction => false;
    /// <summary>
    /// Recreated and linked to the caller's token on every Execute; it stays null until the first
    /// run, so Cancel does nothing before then.
    /// </summary>
    public CancellationTokenSource? CancellationToken { get; set; }

    /// <summary>
    /// Replaced at the start of each Execute and completed in its finally block, so
    /// WaitForCompletionAsync tracks only the latest run.
    /// </summary>
    private TaskCompletionSource _completionSource = default!;

    public DownloadingState(
        ILogger<DownloadingState> logger,
        IVerifyCacheService verifyCacheService,
        IDownloaderService downloaderService,
        ICefAssetsService cefAssetsService,
        IGameCheckerService gameCheckerService,
        IUserSettingsService userSettingsService)
    {
        _logger = logger;
        _verifyCacheService = verifyCacheService;
        _downloaderService = downloaderService;
        _cefAssetsService = cefAssetsService;
        _gameCheckerService = gameCheckerService;
        _userSettingsService = userSettingsService;
    }

    /// <summary>
    /// Проверяет перезапись файлов и выполняет переход на следующее состояние.
    /// </summary>
    /// <returns>Результат выполнения состояния</returns>
    private async Task<StepOutcome> CompleteUpdate()
    {
        // A missing cache is treated as empty and therefore takes the Completed branch.
        VerifyCacheInfo info = await _verifyCacheService.GetAsync() ?? new VerifyCacheInfo();

        // Files still listed here were not marked complete by this run; none left means the update
        // is done, so the accepted flag is cleared.
        if (info.Files.Count == 0)
        {
            await _verifyCacheService.SetUpdateAcceptedAsync(false);
            return StepOutcome.Completed;
        }

        _logger.LogWarning("Не удалось обновить файлов: {Count}", info.Files.Count);
        foreach (VerifyFile file in info.Files)
        {
            _logger.LogWarning("Не удалось обновить файл: {Type} | {Path}", file.FileType, file.Path);
        }

        // With leftovers, the game check chooses between a partial update and a missing game.
        bool gameExists = await _gameCheckerService.IsGameExist(false);
        return gameExists ? StepOutcome.PartiallyUpdated : StepOutcome.GameMissing;
    }

    /// <summary>
    /// Завершает состояния в случае ошибки или отмены.
    /// </summary>
    /// <param name="hasCache">Был ли получен флаг перезаписи файлов.</param>
    /// <param name="outcome">Результат состояния.</param>
    /// <returns></returns>
    private async Task<StepOutcome> Interrupt(bool hasCache, StepOutcome outcome)
    {
        // hasCache becomes true only after the cache was read, so the flag is cleared only once
        // Execute got far enough to set it.
        if (hasCache)
        {
            await _verifyCacheService.SetUpdateAcceptedAsync(false);
        }

        return outcome;
    }

    /// <summary>
    /// Возвращает список файлов, прошедших валидацию.
    /// </summary>
    /// <param name="downloaded">Перечень загруженных файлов.</param>
    /// <param name="requested">Перечень файлов для загрузки.</param>
    /// <returns></returns>
    private async Task<List<string>> GetValidDownloads(IReadOnlyCollection<string> downloaded, IEnumerable<VerifyFile> requested)
    {
        // Keeps requested entries whose Path the downloader returned, ignoring case, so
        // "bin/a.dll" matches "BIN/A.DLL".
        List<VerifyFile> downloadedFiles = [.. requested.Where(f => downloaded.Contains(f.Path, StringComparer.OrdinalIgnoreCase))];
        // Runs without a cancellation token, so the check still finishes after Cancel.
        List<VerifyFile> mismatched = await _gameCheckerService.GetMismatchedFiles(downloadedFiles, System.Threading.CancellationToken.None);

        foreach (VerifyFile mismatch in mismatched)
        {
            _logger.LogWarning("Загруженный файл не совпадает с манифестом: {Path}", mismatch.Path);
        }

        // Except uses VerifyFile's default equality; mismatched files are not returned and
        // therefore stay pending in the cache.
        return [.. downloadedFiles.Except(mismatched).Select(f => f.Path)];
    }

    /// <summary>
    /// Подготавливает файлы для загрузки.
    /// </summary>
    /// <param name="files">Список файлов для подготовки.</param>
    /// <returns> Подготовленный список файлов, приведенных к <see cref="DownloadData"/>.</returns>
    private List<DownloadData> PrepareFilesToDownload(List<VerifyFile> files)
    {
        ApplicationPaths applicationPaths = new ApplicationPaths();
        List<DownloadData> data = [];

        try
        {
            foreach (VerifyFile file in files)
            {
                // Cancellation here is caught below, and the method returns an empty list.
                CancellationToken?.Token.ThrowIfCancellationRequested();

                // Game files go to the user's game folder, and any type other than Game, Driver or
                // Plugin goes to the bin folder.
                string local = (ManifestFileType)file.FileType switch
                {
                    ManifestFileType.Game => _userSettingsService.UserSettings.GamePath,
                    ManifestFileType.Driver => applicationPaths.GetDriversFolderPath(),
                    ManifestFileType.Plugin => applicationPaths.GetPluginsFolderPath(),
                    _ => applicationPaths.GetBinFolderPath()
                };

                // Server-side prefix for the type; bin files get none, because Path.Combine with
                // an empty root returns file.Path unchanged.
                string root = (ManifestFileType)file.FileType switch
                {
                    ManifestFileType.Game => "GTA",
                    ManifestFileType.Driver => "Drivers",
                    ManifestFileType.Plugin => "Plugins",
                    _ => string.Empty
                };

                // Example: a Driver file "x64\a.sys" becomes the server path "Drivers/x64/a.sys",
                // with forward slashes.
                string server = Path.Combine(root, file.Path).Replace("\\", "/");
                string destination = Path.Combine(local, file.Path);

                // Entries such as "../x" that resolve outside the local folder are skipped, never
                // downloaded, and stay pending in the cache.
                if (!IsInsideFolder(local, destination))
                {
                    _logger.LogWarning("Путь файла выходит за пределы папки назначения: {Path}", file.Path);
                    continue;
                }

                data.Add(new DownloadData
                {
                    ServerPath = server,
                    FileSource = file.Path,
                    DestinationPath = destination,
                });
            }

            // Removes entries that share a destination, ignoring case; the first one is kept.
            return [.. data.DistinctBy(d => d.DestinationPath, StringComparer.OrdinalIgnoreCase)];
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Downloading cancelled");
            // An empty list reaches the downloader, and the cancellation check in Execute then
            // turns the run into Cancelled.
            return [];
        }
    }

    /// <summary>
    /// Загружает файлы CEF одним ZIP-архивом, если в очереди есть ассеты CEF.
    /// </summary>
    /// <param name="queue">Полная очередь загрузки.</param>
    /// <param name="progress">Обработка прогресса загрузки.</param>
    /// <returns>Подготовленный список для загрузки.</returns>
    private async Task<List<VerifyFile>> UpdateCefAssets(List<VerifyFile> queue, Action<string, double> progress)
    {
        // The queue entries that the CEF service treats as assets.
        List<VerifyFile> assetsFiles = [.. queue.Where(f => _cefAssetsService.IsAssetsFile(f.Path))];

        if (assetsFiles.Count == 0)
        {
            return queue;
        }

        _logger.LogInformation($"Расхождений в ассетах CEF: {assetsFiles.Count}. Обновляем архивом.");

        // Uses the null-forgiving operator, so the source must already have been created by
        // Execute. On failure the whole queue, asset files included, falls back to per-file
        // download.
        if (!await _cefAssetsService.UpdateAssetsAsync(progress, CancellationToken!.Token))
        {
            _logger.LogWarning("Не удалось обновить ассеты CEF архивом. Загружаем файлы по одному.");
            return queue;
        }

        // After a successful archive update, the asset entries are marked complete without a
        // per-file manifest check and are dropped from the queue.
        await _verifyCacheService.CompleteFilesAsync(assetsFiles.Select(f => f.Path));
        return [.. queue.Except(assetsFiles)];
    }

    /// <summary>
    /// Удаляет файлы, отмеченные манифестом на удаление, с диска и из кэша.
    /// </summary>
    /// <param name="toDelete">Файлы, подлежащие удалению.</param>
    private async Task RemoveFiles(List<VerifyFile> toDelete)
    {
        ApplicationPaths paths = new ApplicationPaths();
        List<VerifyFile> deleted = [];

        foreach (VerifyFile file in toDelete)
        {
            // Asset files are reported as deleted without touching the disk.
            if (_cefAssetsService.IsAssetsFile(file.Path))
            {
                deleted.Add(file);
                continue;
            }

            string root = (ManifestFileType)file.FileType switch
            {
                ManifestFileType.Game => _userSettingsService.UserSettings.GamePath,
                ManifestFileType.Driver => paths.GetDriversFolderPath(),
                ManifestFileType.Plugin => paths.GetPluginsFolderPath(),
                _ => paths.GetBinFolderPath()
            };

            // Manifest paths use forward slashes, so they are converted to the platform separator
            // before combining.
            string fullPath = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));

            // Paths that escape the root are not added to deleted and therefore remain pending in
            // the cache.
            if (!IsInsideFolder(root, fullPath))
            {
                _logger.LogWarning("Путь файла выходит за пределы папки: {Path}", file.Path);
                continue;
            }

            try
            {
                // A file that is already absent still counts as deleted, so it leaves the cache.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                    _logger.LogInformation("Удаление файла " + fullPath);
                }
                else
                {
                    _logger.LogWarning("Файла по пути " + fullPath + " не существует");
                }

                deleted.Add(file);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and left out of deleted, so a later run retries it.
                _logger.LogError("Не удалось удалить файл " + fullPath + ". | " + ex.Message);
            }
        }

        // Only entries collected in deleted are reported to the cache.
        await _verifyCacheService.CompleteDeletionsAsync(deleted);
    }

    /// <summary>
    /// Проверяет, что путь находится внутри указанной папки.
    /// </summary>
    private static bool IsInsideFolder(string folder, string path)
    {
        // An empty folder is resolved as the current directory.
        string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        // The trailing separator forces a match on a whole folder name, so base "C:\Game\" does
        // not accept "C:\GameX\a".
        if (!baseFull.EndsWith(Path.DirectorySeparatorChar) && !baseFull.EndsWith(Path.AltDirectorySeparatorChar))
        {
            baseFull += Path.DirectorySeparatorChar;
        }

        string full = Path.GetFullPath(path);
        // The prefix comparison ignores case.
        return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<StepOutcome> Execute(Action<string, double> progress, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so waiters are not resumed inline inside the finally
        // block.
        _completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        bool hasCache = false;

        try
        {
            //запустить проверку токена
            CancellationToken?.Dispose();
            // The old source is disposed and replaced. The new one fires when either the caller's
            // token or Cancel fires.
            CancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            //получить актуальный кэш
            VerifyCacheInfo? verifyCache = await _verifyCacheService.GetAsync() ?? throw new ArgumentNullException(nameof(verifyCache), "verify cache is null");
            // From here on, Interrupt clears the accepted flag on cancel or failure.
            hasCache = true;

            //запустить флаг на обновление в кэше
            await _verifyCacheService.SetUpdateAcceptedAsync(true);

            //удалить файлы, отмеченные в манифесте на удаление
            if (verifyCache.ToDelete.Count > 0)
            {
                await RemoveFiles(verifyCache.ToDelete);
            }

            //если файлов нет для загрузки - завершить состояние
            if (verifyCache.Files.Count == 0)
            {
                // Nothing to download, so the result comes straight from the cache state after
                // deletions.
                return await CompleteUpdate();
            }

            //запустить загрузку и получить загруженные файлы
            List<string> downloadedFiles;

            //если файлов для загрузки больше нуля, то начать загрузку:
            // - обновить ассеты CEF архивом
            // - подготовить загружаемые файлы
            // - загрузить файлы с сервера
            List<VerifyFile> filesToProcess = await UpdateCefAssets(verifyCache.Files, progress);

            if (filesToProcess.Count == 0)
            {
                // All pending files were CEF assets that the archive update handled.
                return await CompleteUpdate();
            }

            List<DownloadData> downloadData = PrepareFilesToDownload(files: filesToProcess);
            // GetValidDownloads matches the returned strings against VerifyFile.Path, so they must
            // be the FileSource values.
            downloadedFiles = [.. await _downloaderService.DownloadFiles(downloadData, progress, CancellationToken.Token)];

            //получить загруженные файлы, прошедшие проверку
            List<string> validDownloadedFiles = await GetValidDownloads(downloadedFiles, filesToProcess);

            //заполнить файлы в кэше проверенными файлами
            await _verifyCacheService.CompleteFilesAsync(validDownloadedFiles);

            // Turns a cancellation the downloader may have swallowed into Cancelled. The valid
            // files have already been recorded by this point.
            CancellationToken.Token.ThrowIfCancellationRequested();
            return await CompleteUpdate();
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Состояние загрузки отменено.");
            // Cancellation, including the cancellation thrown inside the try, ends as Cancelled
            // and clears the flag when the cache was read.
            return await Interrupt(hasCache, StepOutcome.Cancelled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Произошла ошибка при загрузке.");
            // Any other error, including a null cache, ends as Failed.
            return await Interrupt(hasCache, StepOutcome.Failed);
        }
        finally
        {
            // Signals waiters on every exit path; TrySetResult does not throw if a result is
            // already set.
            _completionSource.TrySetResult();
        }
    }

    /// <summary>
    /// Trips the linked source, which is observed by preparation, the CEF update and the
    /// downloader.
    /// </summary>
    public void Cancel() => CancellationToken?.Cancel();

    public Task WaitForCompletionAsync() => _completionSource.Task;
}
