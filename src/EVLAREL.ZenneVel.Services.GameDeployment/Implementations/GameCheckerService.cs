/*
 * Checks the local installation against the server and client manifests and records the results in
 * the verify cache. CheckGameIntegrity fetches the server manifest and passes it to CheckFiles.
 * CheckFiles hashes every payload file in parallel through IsFileValid, collects the mismatches
 * and the files a manifest difference marks for deletion, and writes both to the cache.
 * GetMismatchedFiles rechecks a supplied list, and DetectUntrackedGameFiles reports game-folder
 * files the client manifest does not list. GetMissingFiles first deletes a fixed set of
 * game-folder files, then lists missing launcher, driver and plugin files, adding the archive only
 * when the quick game check fails.
 */
using System.Collections.Concurrent;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Common.Helpers.Hash;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Models;
using EVLAREL.ZenneVel.Services.Manifest.Types;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.GameDeployment.Implementations;

public class GameCheckerService : IGameCheckerService
{
    /// <summary>
    /// Relative paths, matched case-insensitively against the manifest path, that IsFileValid
    /// accepts as soon as they exist, with no size or hash comparison.
    /// </summary>
    private static readonly HashSet<string> LauncherManagedFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "modloader/modloader.ini",
        "modloader/.data/config.ini",
        "modloader/.data/plugins/plugins.ini"
    };

    private readonly IDownloaderService _downloaderService;
    private readonly IVerifyCacheService _verifyCacheService;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IManifestService _manifestService;
    private readonly ILogger<IGameCheckerService> _logger;
    private readonly ApplicationPaths _applicationPaths;
    
    /// <summary>
    /// All of these must sit directly inside the game folder for IsGameExist to report an installed
    /// game, even without a deep check.
    /// </summary>
    private readonly string[] _requiredFiles;

    public GameCheckerService(
        IDownloaderService downloaderService,
        IVerifyCacheService verifyCacheService,
        IUserSettingsService userSettingsService,
        IManifestService manifestService,
        ILogger<IGameCheckerService> logger)
    {
        _downloaderService = downloaderService;
        _verifyCacheService = verifyCacheService;
        _userSettingsService = userSettingsService;
        _manifestService = manifestService;
        _logger = logger;

        _applicationPaths = new ApplicationPaths();
        _requiredFiles = ["gta_sa.exe", "samp.dll", "AdvanceCore.asi", "vorbis.dll"];
    }

    /// <summary>
    /// Only Game files resolve against the user's game folder. Any type not listed here, Launcher
    /// included, resolves under the bin folder.
    /// </summary>
    private string GetFullPath(string path, ManifestFileType type)
    {
        string basePath = type switch
        {
            ManifestFileType.Game => _userSettingsService.UserSettings.GamePath,
            ManifestFileType.Driver => _applicationPaths.GetDriversFolderPath(),
            ManifestFileType.Plugin => _applicationPaths.GetPluginsFolderPath(),
            _ => _applicationPaths.GetBinFolderPath()
        };

        // Example: a Plugin entry "a/b.asi" resolves to the plugins folder combined with
        // "a/b.asi"; a rooted path replaces the base entirely, as Path.Combine does.
        return Path.Combine(basePath, path);
    }

    /// <summary>
    /// Returns false for a missing file and true for an existing launcher-managed path. Otherwise
    /// it returns true only when both byte size and xxHash match the manifest entry, and the hash
    /// strings are compared ordinally and case-sensitively.
    /// </summary>
    private async Task<bool> IsFileValid(PayloadFile file, CancellationToken cancellationToken)
    {
        string localFilePath = GetFullPath(file.Path, file.Type);
        if (!File.Exists(localFilePath))
            return false;

        // Не проверяем файлы, которыми управляет PluginLoaderService самостоятельно
        if (LauncherManagedFiles.Contains(file.Path))
            return true;

        (long size, string hash) = await FileHashCalculator.ComputeXxHashAndSizeAsync(localFilePath, cancellationToken);

        return size == file.Size && hash == file.Hash;
    }

    /// <summary>
    /// Returns true only when no payload file failed validation; the delete list does not affect
    /// the result. The cache is written even when mismatches exist, but cancellation or an
    /// exception during the parallel pass skips the cache update.
    /// </summary>
    private async Task<bool> CheckFiles(Manifest.Models.Manifest manifest,
        Action<string, double>? progress,
        CancellationToken cancellationToken)
    {
        ConcurrentBag<VerifyFile> verifyFiles = new();

        // Descending size starts the longest hashes first, so no single large file is left running
        // alone at the end of the pass.
        List<PayloadFile> payloadFiles =
            manifest.PayloadFiles.OrderByDescending(f => f.Size).ToList();

        int total = 0, filesCount = payloadFiles.Count;
        
        // At most four files are hashed at once, fewer on machines with fewer cores. After
        // cancellation, Parallel.ForEachAsync starts no new files and throws
        // OperationCanceledException.
        ParallelOptions parallelOptions = new()
        {
            MaxDegreeOfParallelism = Math.Min(
                Environment.ProcessorCount, 4),
            CancellationToken = cancellationToken
        };
        
        await Parallel.ForEachAsync(payloadFiles, parallelOptions, async (file, token) =>
        {
            if (!await IsFileValid(file, token))
            {
                verifyFiles.Add(new VerifyFile
                {
                    Path = file.Path,
                    FileType = (int)file.Type
                });
            }

            // Interlocked.Increment gives each completion a distinct count despite concurrent
            // callbacks; for example, the third of eight files reports 3 / 8 * 100 = 37.5.
            // Progress handlers can be called from several threads.
            double percentage = (double)Interlocked.Increment(ref total) / filesCount * 100;
            progress?.Invoke($"Выполнено {percentage:0.0}%", percentage);
        });

        // Обработка удаления файлов
        (_, List<PayloadFile>? filesToDelete) = await _manifestService.GetManifestsDifference();
        // Select on a null second tuple element would throw ArgumentNullException, so this step
        // needs GetManifestsDifference to return a list there.
        List<VerifyFile> toDelete = filesToDelete
            .Select(d => new VerifyFile
            {
                Path = d.Path,
                FileType = (int)d.Type
            }).ToList();

        // Обновление кеша проверки
        await _verifyCacheService.UpdateAsync(cache =>
        {
            // Local time is stored. IsNeedGameIntegrity is cleared after every completed pass,
            // whether or not mismatches were found, and FileCount is the number of server payload
            // entries examined.
            cache.LastCheckingTime = DateTime.Now;
            cache.Files = verifyFiles.ToList();
            cache.ToDelete = toDelete;
            cache.FileCount = filesCount;
            cache.IsNeedGameIntegrity = false;
        });

        return verifyFiles.IsEmpty;
    }

    /// <summary>
    /// A missing server manifest throws ArgumentException before the try block, so it is not logged
    /// here. Cancellation is logged as a warning and returns false, while any other exception is
    /// logged and rethrown.
    /// </summary>
    public async Task<bool> CheckGameIntegrity(Action<string, double>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Invoke("Сейчас всё подготовим и начнем", 0);

        var serverManifest = await _manifestService.GetServerManifestAsync(cancellationToken);
        if (serverManifest is null)
            throw new ArgumentException("Не удалось получить серверный манифест.");


        try
        {
            return await CheckFiles(serverManifest, progress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Проверка целостности отменена");
            return false;
        }
        catch (AggregateException ae)
        {
            foreach (Exception? ex in ae.InnerExceptions)
                _logger.LogError(ex, "Ошибка внутри задачи при проверке файлов");

            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Необработанная ошибка при проверке целостности");
            throw;
        }
    }

    /// <summary>
    /// Returns the caller's own entries that fail: those present in the server manifest must pass
    /// IsFileValid, and others only need to exist. Nothing is written to the cache.
    /// </summary>
    public async Task<List<VerifyFile>> GetMismatchedFiles(IEnumerable<VerifyFile> files, CancellationToken cancellationToken)
    {
        var serverManifest = await _manifestService.GetServerManifestAsync(cancellationToken);
        if (serverManifest is null)
            throw new ArgumentException("Не удалось получить серверный манифест.");

        // Кэшируем payload-файлы по ключу (path, type) для точного сравнения
        var payloadFiles = serverManifest.PayloadFiles
            .GroupBy(p => (Path: p.Path.ToLowerInvariant(), p.Type))
            .ToDictionary(g => g.Key, g => g.First());

        var mismatched = new List<VerifyFile>();

        foreach (var file in files)
        {
            // The stored int is cast back unchecked; a value with no named member falls through to
            // the bin folder in GetFullPath.
            var type = (ManifestFileType)file.FileType;
            // Lowercasing matches the dictionary key and makes the lookup case-insensitive. When
            // the manifest holds several entries that differ only by case for one type, only the
            // first is compared.
            var key = (Path: file.Path.ToLowerInvariant(), Type: type);

            if (payloadFiles.TryGetValue(key, out var payloadFile))
            {
                // Файл есть в манифесте — проверяем хэш
                if (!await IsFileValid(payloadFile, cancellationToken))
                    mismatched.Add(file);
            }
            else
            {
                // Файла нет в манифесте — проверяем только существование
                string fullPath = GetFullPath(file.Path, type);
                if (!File.Exists(fullPath))
                    mismatched.Add(file);
            }
        }

        return mismatched;
    }
    
    /// <summary>
    /// Returns null only when the file exists and its length equals the size the downloader reports
    /// for its bare file name. A missing local file or an unknown remote size returns the entry,
    /// whose Path is the full local path.
    /// </summary>
    private async Task<VerifyFile?> GetMissingFile(string filePath, ManifestFileType type)
    {
        FileInfo fileInfo = new(filePath);
        VerifyFile file = new VerifyFile
        {
            Path = filePath,
            FileType = (int)type
        };

        if (!fileInfo.Exists)
            return file;

        // The size query gets its own 20-second limit, because this method takes no caller token.
        using var timeoutCancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        long? fileSize = await _downloaderService.GetFileSize(fileInfo.Name, timeoutCancellationSource.Token);

        if (!fileSize.HasValue)
            return file;
        
        return fileInfo.Length == fileSize.Value
            ? null
            : file;
    }

    /// <summary>
    /// The quick check needs a non-blank, existing game folder holding every required file. A deep
    /// check also compares each Game entry of the client manifest by size and then by xxHash, and
    /// stops at the first failure. A missing client manifest or payload list counts as valid.
    /// </summary>
    public async Task<bool> IsGameExist(bool deepCheck = false)
    {
        string gamePath = _userSettingsService.UserSettings.GamePath;

        if (string.IsNullOrWhiteSpace(gamePath) || !Directory.Exists(gamePath))
            return false;

        foreach (string requiredFile in _requiredFiles)
            if (!File.Exists(Path.Combine(gamePath, requiredFile)))
                return false;

        if (!deepCheck)
            return true;

        var manifest = await _manifestService.GetClientManifestAsync();

        if (manifest?.PayloadFiles is null)
            return true;

        foreach (PayloadFile file in manifest.PayloadFiles.Where(p => p.Type == ManifestFileType.Game))
        {
            string localFilePath = Path.Combine(gamePath, file.Path);

            if (!File.Exists(localFilePath))
                return false;

            FileInfo localFileInfo = new(localFilePath);

            // Comparing lengths first avoids hashing files whose size already differs.
            if (localFileInfo.Length != file.Size)
                return false;

            (_, string localFileHash) =
                await FileHashCalculator.ComputeXxHashAndSizeAsync(localFilePath);

            if (localFileHash != file.Hash)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the full paths of files under the game folder whose forward-slash relative path is
    /// neither a Game manifest path nor in excludeFiles. Both lookups use ordinal, case-sensitive
    /// List.Contains, so "GTA_SA.exe" does not match "gta_sa.exe".
    /// </summary>
    public async Task<List<string>> DetectUntrackedGameFiles(List<string> excludeFiles,
        Action<string, double>? progress,
        CancellationToken cancellationToken)
    {
        var manifest = await _manifestService.GetClientManifestAsync(cancellationToken);

        if (manifest is null)
            throw new ArgumentNullException(nameof(manifest), "Не удалось получить манифест клиента.");

        List<string> gameFiles = manifest.PayloadFiles
            .Where(p => p.Type == ManifestFileType.Game)
            .Select(pf => pf.Path)
            .ToList();

        var userSettings = _userSettingsService.UserSettings;
        
        if (string.IsNullOrWhiteSpace(userSettings.GamePath)) 
            throw new ArgumentNullException(nameof(userSettings.GamePath), "Не указан путь к игре.");

        // Runs on the thread pool. Cancellation is checked before each file and throws instead of
        // returning a partial list.
        return await Task.Run(() =>
        {
            List<string> unexpectedFiles = new();

            // The whole tree is listed up front so the total is known for percentages; an empty
            // folder skips the loop, so there is no division by zero.
            List<string> localFiles = Directory
                .EnumerateFiles(userSettings.GamePath, "*", SearchOption.AllDirectories)
                .ToList();

            int fileCount = localFiles.Count;
            int processedCount = 0;

            foreach (string localFileFullPath in localFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Example: the base folder C:\Game and the file C:\Game\data\x.dat give
                // "data/x.dat", the form in which manifest paths must be written to match.
                string relativePath = Path.GetRelativePath(userSettings.GamePath, localFileFullPath).Replace('\\', '/');

                processedCount++;

                double percentage = (double)processedCount / fileCount * 100;

                // Если файла нет в манифесте и он не входит в список исключений, добавляем в результаты
                if (!gameFiles.Contains(relativePath) && !excludeFiles.Contains(relativePath))
                    unexpectedFiles.Add(localFileFullPath);
                
                progress?.Invoke($"Анализируем: {relativePath}", percentage);
            }

            return unexpectedFiles;
        }, cancellationToken);
    }
    
    /// <summary>
    /// Checks only that each file exists, not its size or hash. Game is rejected up front, Driver,
    /// Plugin and Launcher map to the same folders as in GetFullPath, and any other type throws.
    /// Returned entries keep the manifest-relative path.
    /// </summary>
    private IEnumerable<VerifyFile> GetTypedMissingFiles(Manifest.Models.Manifest manifest, ManifestFileType type)
    {
        if(type == ManifestFileType.Game)
            throw new ArgumentException("Тип файла не поддерживается данным методом.");
        
        List<PayloadFile> files = manifest.PayloadFiles.Where(p => p.Type == type).ToList();
        
        string basePath = type switch
        {
            ManifestFileType.Driver => _applicationPaths.GetDriversFolderPath(),
            ManifestFileType.Plugin => _applicationPaths.GetPluginsFolderPath(),
            ManifestFileType.Launcher => _applicationPaths.GetBinFolderPath(),
            _ => throw new ArgumentException("Неизвестный тип файла.")
        };
        
        var results = new ConcurrentBag<VerifyFile>();
        foreach (PayloadFile file in files)
        {
            string filePath = Path.Combine(basePath, file.Path);
            if(!File.Exists(filePath))
                results.Add(new VerifyFile
                {
                    Path = file.Path,
                    FileType = (int)file.Type
                });
        }
        return results;
    }
    
    public async Task<IEnumerable<VerifyFile>> GetMissingFiles(CancellationToken cancellationToken = default)
    {
        RemoveExistedFiles();
        
        List<VerifyFile> verifyFiles = new List<VerifyFile>();
        
        var serverManifest = await _manifestService.GetServerManifestAsync(cancellationToken);
        if (serverManifest is null)
            throw new ArgumentNullException(nameof(serverManifest), "Не удалось получить серверный манифест.");
        
        var launcherFiles = GetTypedMissingFiles(serverManifest, ManifestFileType.Launcher);
        var drivers = GetTypedMissingFiles(serverManifest, ManifestFileType.Driver);
        var plugins = GetTypedMissingFiles(serverManifest, ManifestFileType.Plugin);
        
        // Entries come in launcher, driver, plugin order.
        verifyFiles.AddRange(launcherFiles.Concat(drivers).Concat(plugins));
        
        // Обязательно, чтобы manifest.xml не отправлялся на сервер
        if (!File.Exists(_applicationPaths.GetManifestFilePath()))
        {
            verifyFiles.Add(new VerifyFile
            {
                FileType = (int)ManifestFileType.Launcher,
                Path = Path.GetFileName(_applicationPaths.GetManifestFilePath())
            });
        }
        
        // The quick check only; when the game is present, the archive is not considered.
        if (await IsGameExist())
            return verifyFiles;
    
        var archiveFile = await GetMissingFile(_applicationPaths.GetArchiveFilePath(), ManifestFileType.Launcher);
        if (archiveFile != null)
        {
            // GetMissingFile stores the full local path, so it is cut to the bare file name like
            // the manifest entry above.
            archiveFile.Path = Path.GetFileName(archiveFile.Path);
            verifyFiles.Add(archiveFile);
        }
        
        return verifyFiles;
    }

    /// <summary>
    /// Deletes each listed file from the game folder if present; a failure on one file is logged
    /// and the rest are still attempted. Does nothing when no game path is set.
    /// </summary>
    private void RemoveExistedFiles()
    {
        List<string> filePaths =
            new(["rcon.exe", "samp.exe", "samp_debug.exe",  "samp-license.txt", "MoonLoaderUnistall.exe",
                "$fastman92limitAdjuster.asi",  "$fastman92limitAdjuster.log", "$fastman92limitAdjuster_GTASA.ini",
                "SAMPUninstall.exe"]);

        string? path = _userSettingsService.UserSettings.GamePath;
        if(string.IsNullOrWhiteSpace(path))
            return;

        foreach (string filePath in filePaths)
        {
            try
            {
                string file = Path.Combine(path, filePath);

                if (File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Не удалось удалить файл {filePath}. | {ex.Message}");
            }
        }
    }
}
