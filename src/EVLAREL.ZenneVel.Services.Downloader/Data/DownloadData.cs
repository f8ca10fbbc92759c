namespace EVLAREL.ZenneVel.Services.Downloader.Data
{
    /// <summary>
    /// Data describing a file to be downloaded and where it should be stored.
    /// </summary>
    public class DownloadData
    {
        /// <summary>
        /// The destination path on disk where the downloaded file should be saved.
        /// </summary>
        public string DestinationPath { get; set; }

        /// <summary>
        /// Identifier or relative path of the file on the server.
        /// </summary>
        public string FileSource { get; set; }

        /// <summary>
        /// Server-side path of the file.
        /// </summary>
        public string ServerPath { get; set; }
    }
}
