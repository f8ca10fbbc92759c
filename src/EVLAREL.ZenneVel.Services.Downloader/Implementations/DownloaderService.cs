/*
 * Downloads launcher files over HTTP. A single download goes straight to the given URL; batch
 * downloads and size queries walk the launcher-data mirrors in order and stop at the first mirror
 * that succeeds. Each download goes through one save routine that streams the response body to
 * disk in 80 KB chunks and reports percent progress. In the mirror loops, the caller's
 * cancellation ends the loop, while any other error is logged and the next mirror is tried.
 */
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Downloader.Data;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Services.Downloader.Implementations
{
    public class DownloaderService : IDownloaderService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<IDownloaderService> _logger;

        public DownloaderService(HttpClient httpClient, ILogger<IDownloaderService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Saves the file under the folder <paramref name="destination"/>, named by the URI's last
        /// segment.
        /// </summary>
        public async Task DownloadFile(string fileUri, string destination, Action<string, double> progress, CancellationToken cancellationToken = default)
        {
            // The name is the unescaped last segment of the URI: for example
            // .../files/my%20pack.zip is saved as "my pack.zip".
            string fileName = Uri.UnescapeDataString(new Uri(fileUri).Segments.Last());
            Directory.CreateDirectory(destination);

            // Progress is reported together with the file name; a null callback is skipped.
            await SaveAsync(fileUri, Path.Combine(destination, fileName),
                percent => progress?.Invoke(fileName, percent), cancellationToken);
        }

        /// <summary>
        /// Content-Length of the file on the first launcher-data mirror that gives one.
        /// </summary>
        public async Task<long?> GetFileSize(string fileName, CancellationToken cancellationToken)
        {
            foreach (string url in ResourceMirrorUrls.GetLauncherDataFileUrls(fileName))
            {
                // Errors are logged and the next mirror is tried; an OperationCanceledException
                // from the caller's own cancel passes the filter and ends the loop.
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Head, url);
                    using var response = await _httpClient.SendAsync(request, cancellationToken);
                    // A response without Content-Length falls through to the next mirror; when no
                    // mirror gives one, the result is null.
                    if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength is long size)
                        return size;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning("Не удалось узнать размер файла {Url} | {Message}", url, ex.Message);
                }
            }

            return null;
        }

        public async Task<long> GetFilesSize(IEnumerable<string> fileSource, CancellationToken cancellationToken)
        {
            long total = 0;
            foreach (string file in fileSource)
                total += await GetFileSize(file, cancellationToken) ?? 0;

            return total;
        }

        /// <summary>
        /// Each file comes from the first launcher-data mirror that answers. A cancel ends the loop
        /// and returns the files saved so far.
        /// </summary>
        public async Task<IEnumerable<string>> DownloadFiles(IEnumerable<DownloadData> files, Action<string, double> progress, CancellationToken cancellationToken)
        {
            // Materialised once, so the file count used for overall progress stays fixed.
            List<DownloadData> queue = files.ToList();
            List<string> saved = [];

            try
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    DownloadData file = queue[i];
                    Directory.CreateDirectory(Path.GetDirectoryName(file.DestinationPath)!);
                    // A copy of i for the progress lambda, which runs later inside SaveAsync.
                    int index = i;

                    foreach (string url in ResourceMirrorUrls.GetLauncherDataFileUrls(file.ServerPath))
                    {
                        try
                        {
                            // Overall percent is the file index plus the file's own fraction, over
                            // the file count: the third of four files (index 2) at 50% gives (2 +
                            // 0.5) / 4 * 100 = 62.5.
                            await SaveAsync(url, file.DestinationPath,
                                percent => progress?.Invoke($"Загрузка {file.FileSource}", (index + percent / 100) / queue.Count * 100),
                                cancellationToken);
                            // A file is recorded only after a full save; when every mirror fails,
                            // it is left out of the result without an exception.
                            saved.Add(file.FileSource);
                            break;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                        {
                            _logger.LogWarning("Не удалось загрузить {Url} | {Message}", url, ex.Message);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The caller sees the cancel only as a shorter list of saved files, because the
                // exception is not rethrown.
                _logger.LogInformation("Загрузка отменена, загружено файлов: {Count}", saved.Count);
            }

            return saved;
        }

        private async Task SaveAsync(string url, string path, Action<double> progress, CancellationToken cancellationToken)
        {
            // Completing on headers lets the body be streamed to disk instead of buffered in
            // memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            long? length = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // FileMode.Create truncates any file already at the path.
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[81920];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                written += read;
                // Percent is written bytes over Content-Length: 40,960 of 163,840 bytes gives 25.
                // Without a known positive length it stays 0 until the final 100.
                progress(length > 0 ? (double)written / length.Value * 100 : 0);
            }

            // Sent even for an empty body, so each file always ends at 100.
            progress(100);
        }
    }
}
