using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EVLAREL.ZenneVel.Services.Downloader.Data;

namespace EVLAREL.ZenneVel.Services.Downloader.Interfaces
{
    /// <summary>
    /// Service for downloading files from a remote source with progress reporting.
    /// </summary>
    public interface IDownloaderService
    {
        /// <summary>
        /// Download a single file from the specified URI to the destination path.
        /// </summary>
        /// <param name="fileUri">The source URI of the file to download.</param>
        /// <param name="destination">The local destination path where the file will be saved.</param>
        /// <param name="progress">Callback reporting a message and progress.</param>
        /// <param name="cancellationToken">Cancellation token to abort the download.</param>
        /// <returns>A task representing the asynchronous download operation.</returns>
        Task DownloadFile(string fileUri, string destination, Action<string, double> progress, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the size of a file on the server by name or key.
        /// </summary>
        /// <param name="fileName">The file key or relative path to query.</param>
        /// <param name="cancellationToken">Cancellation token to abort the request.</param>
        /// <returns>The file size in bytes or null if unknown.</returns>
        Task<long?> GetFileSize(string fileName, CancellationToken cancellationToken);

        /// <summary>
        /// Calculate total size for multiple files.
        /// </summary>
        /// <param name="fileSource">Collection of file keys or relative paths.</param>
        /// <param name="cancellationToken">Cancellation token to abort the request.</param>
        /// <returns>Total size in bytes for all provided files.</returns>
        Task<long> GetFilesSize(IEnumerable<string> fileSource, CancellationToken cancellationToken);

        /// <summary>
        /// Download a collection of files with progress reporting.
        /// </summary>
        /// <param name="files">IEnumerable of DownloadData objects describing each file to download.</param>
        /// <param name="progress">Callback reporting a message and progress.</param>
        /// <param name="cancellationToken">Cancellation token to abort the downloads.</param>
        /// <returns>Collection of file names or identifiers.</returns>
        Task<IEnumerable<string>> DownloadFiles(IEnumerable<DownloadData> files, Action<string, double> progress, CancellationToken cancellationToken);
    }
}
