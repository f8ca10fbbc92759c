/*
 * Downloads a zip archive of CEF assets into the cache folder, checks that it opens and has
 * entries, wipes and recreates the assets folder, then extracts every entry into it while
 * reporting progress. UpdateAssetsAsync drives that order, and the archive is deleted both before
 * the download and in its finally block. Cancellation is rethrown to the caller, while any other
 * exception is logged and turned into false. IsAssetsFile separately tells whether a manifest path
 * lies under cef/assets/.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.GameDeployment.Implementations;

public class CefAssetsService : ICefAssetsService
{
    private readonly IDownloaderService _downloaderService;
    private readonly ILogger<ICefAssetsService> _logger;
    private readonly ApplicationPaths _applicationPaths;
    private const string TEMP_EXTENSION = ".tmp";

    public CefAssetsService(IDownloaderService downloaderService, ILogger<ICefAssetsService> logger)
    {
        _downloaderService = downloaderService;
        _logger = logger;
        _applicationPaths = new ApplicationPaths();
    }

    public bool IsAssetsFile(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            return false;
        }

        // Backslashes become slashes so "cef\assets\a.dat" and "cef/assets/a.dat" both match, and
        // the prefix test ignores case, so "CEF/Assets/a.dat" matches too.
        var normalizedPath = manifestPath.Replace('\\', '/');
        return normalizedPath.StartsWith("cef/assets/", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> UpdateAssetsAsync(Action<string, double> progress, CancellationToken cancellationToken = default)
    {
        var archivePath = _applicationPaths.GetCefAssetsArchiveFilePath();

        try
        {
            if (!await DownloadArchiveAsync(archivePath, progress, cancellationToken))
            {
                return false;
            }

            // The folder is wiped only after the archive has passed the checks in
            // DownloadArchiveAsync, so a failed or empty download returns false with the existing
            // assets untouched.
            CleanAssetsFolder();
            await ExtractArchiveAsync(archivePath, progress, cancellationToken);

            _logger.LogInformation("CEF assets: обновление завершено.");
            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("CEF assets: обновление отменено.");
            // Rethrown so the caller sees the cancellation; the finally block still removes the
            // archive.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError($"CEF assets: не удалось обновить ассеты. | {ex.Message}");
            return false;
        }
        finally
        {
            DeleteArchive(archivePath);
        }
    }

    private async Task<bool> DownloadArchiveAsync(string archivePath, Action<string, double> progress, CancellationToken cancellationToken)
    {
        DeleteArchive(archivePath);

        // Only the first mirror URL is tried.
        var downloadUrl = ResourceMirrorUrls
            .GetLauncherDataFileUrls("Plugins/cef_assets.zip")
            .First();

        _logger.LogInformation($"CEF assets: загрузка архива в {archivePath}");

        // The downloader is given the cache folder, not archivePath, so success is judged below by
        // whether a file now exists at archivePath.
        await _downloaderService.DownloadFile(downloadUrl, _applicationPaths.GetCacheFolderPath(), progress, cancellationToken);

        if (!File.Exists(archivePath))
        {
            _logger.LogError("CEF assets: архив не был загружен.");
            return false;
        }

        try
        {
            // Opening the archive here only proves it is a readable zip with entries; it is
            // disposed before ExtractArchiveAsync opens it again.
            using var archive = ZipFile.OpenRead(archivePath);
            if (archive.Entries.Count == 0)
            {
                _logger.LogError("CEF assets: загруженный архив пуст.");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"CEF assets: загруженный архив повреждён. | {ex.Message}");
            return false;
        }

        return true;
    }

    private void CleanAssetsFolder()
    {
        var assetsPath = _applicationPaths.GetCefAssetsFolderPath();
        if (Directory.Exists(assetsPath))
        {
            _logger.LogInformation($"CEF assets: очистка {assetsPath}");
            Directory.Delete(assetsPath, true);
        }

        Directory.CreateDirectory(assetsPath);
    }

    private async Task ExtractArchiveAsync(string archivePath, Action<string, double> progress, CancellationToken cancellationToken)
    {
        var assetsPath = _applicationPaths.GetCefAssetsFolderPath();
        _logger.LogInformation($"CEF assets: распаковка архива в {assetsPath}");

        var assetsRoot = Path.GetFullPath(assetsPath);
        // The trailing separator keeps the prefix check below from accepting a sibling folder such
        // as "assets2" next to "assets".
        if (!Path.EndsInDirectorySeparator(assetsRoot))
        {
            assetsRoot += Path.DirectorySeparatorChar;
        }

        using var archive = ZipFile.OpenRead(archivePath);
        var totalSize = archive.Entries.Sum(static entry => entry.Length);
        var extractedSize = 0L;

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Entries with an empty Name are directory entries ending in a slash; folders are
            // instead created from each file's own path.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // GetFullPath resolves ".." segments, so an entry such as "../x.dll" lands outside
            // assetsRoot, throws, and UpdateAssetsAsync logs it and returns false.
            var destinationPath = Path.GetFullPath(Path.Combine(assetsRoot, entry.FullName));
            if (!destinationPath.StartsWith(assetsRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"CEF assets: элемент архива {entry.FullName} указывает за пределы папки {assetsPath}.");
            }

            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationDirectory) && !Directory.Exists(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            await ExtractFileAsync(entry, destinationPath, cancellationToken);

            extractedSize += entry.Length;
            // Progress is by uncompressed bytes: entries of 30 and 70 bytes report 30 then 100; if
            // all entries are empty, totalSize is 0 and each step reports 100.
            var percent = totalSize > 0 ? (double)extractedSize / totalSize * 100 : 100;
            progress?.Invoke(entry.FullName, percent);
        }
    }

    private async Task ExtractFileAsync(ZipArchiveEntry entry, string filePath, CancellationToken cancellationToken)
    {
        // Data goes to a ".tmp" file that is moved over the final name with overwrite only after a
        // full copy and flush.
        var tempFilePath = filePath + TEMP_EXTENSION;

        // Both streams close at the end of this block, releasing the temp file before the move.
        await using (var stream = entry.Open())
        {
            await using var fileStream = new BufferedStream(new FileStream(tempFilePath, FileMode.Create, FileAccess.Write));
            await stream.CopyToAsync(fileStream, cancellationToken);
            await fileStream.FlushAsync(cancellationToken);
        }

        File.Move(tempFilePath, filePath, true);
    }

    private void DeleteArchive(string archivePath)
    {
        // Errors are logged, not thrown, so a failed delete in the finally block cannot replace
        // the update's result or its exception.
        try
        {
            if (File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"CEF assets: не удалось удалить архив {archivePath}. | {ex.Message}");
        }
    }
}
