#pragma warning disable CA1416
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Data;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;

namespace EVLAREL.ZenneVel.Services.GameDeployment.Implementations
{
    /// <summary>
    /// Предоставляет функциональность для извлечения игровых файлов из архива и их проверки
    /// целостности.
    /// </summary>
    public class GameExtractorService : IGameExtractorService
    {
        /// <summary>
        /// The logger is typed on the interface, not the class, so its category matches the one the
        /// interface consumers resolve.
        /// </summary>
        private readonly ILogger<IGameExtractorService> Logger;
        private readonly IVerifyCacheService VerifyCache;

        /// <summary>
        /// Entries are written to a name with this suffix and renamed only after a full copy, so a
        /// file under its final name is always complete.
        /// </summary>
        private const string TEMP_EXTENSION = ".tmp";

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="GameExtractorService"/>.
        /// </summary>
        /// <param name="logger">Логгер для записи информации о процессе извлечения файлов.</param>
        /// <param name="verifyCacheService">Сервис кеширования для проверки целостности файлов.</param>
        public GameExtractorService(ILogger<IGameExtractorService> logger,
            IVerifyCacheService verifyCacheService)
        {
            Logger = logger;
            VerifyCache = verifyCacheService;
        }

        /// <summary>
        /// Удаляет фрагментарные файлы из выходной папки.
        /// </summary>
        /// <param name="outputPath">Выходная папка.</param>
        private void DeleteTempFiles(string outputPath)
        {
            // Leftover temp files come from an earlier run that stopped mid-copy; the existence
            // check in ExtractFileAsync would not catch them because they carry the suffix. A
            // folder that does not exist yet holds none.
            Logger.LogInformation("Deleting temp files in " + outputPath);
            if (!Directory.Exists(outputPath)) return;
            var tempFiles = Directory.EnumerateFiles(outputPath, $"*{TEMP_EXTENSION}", SearchOption.AllDirectories);

            foreach (var tempFile in tempFiles)
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error deleting temporary file: " + tempFile + " | " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Извлекает файл из архива.
        /// </summary>
        /// <param name="entry">Запись архива.</param>
        /// <param name="filePath">Путь к файлу.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        private async Task ExtractFileAsync(ZipArchiveEntry entry, string filePath, CancellationToken cancellationToken)
        {
            // An existing target is kept as is, so a rerun after an interruption resumes with the
            // files not yet written rather than starting over.
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(filePath))
            {
                return;
            }

            string tempFilePath = filePath + TEMP_EXTENSION;
            await using (var stream = entry.Open())
            {
                await using (var fileStream = new BufferedStream(new FileStream(tempFilePath, FileMode.Create, FileAccess.Write)))
                {
                    try
                    {
                        await stream.CopyToAsync(fileStream, cancellationToken);
                        await fileStream.FlushAsync(cancellationToken);
                        // The stream must be closed before the move, or the rename finds the temp
                        // file still open.
                        fileStream.Close();

                        // Overwrite is allowed because the target was absent at the check above
                        // but may have appeared since.
                        File.Move(tempFilePath, filePath, true);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled copy leaves its temp file behind; the next run clears it in
                        // DeleteTempFiles.
                        Logger.LogWarning("ExtractArchiveAsync : operation cancelled.");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("ExtractArchiveAsync : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Извлекает все файлы из указанного архива в выходную директорию с отчетом о статусе и
        /// проверкой целостности.
        /// </summary>
        /// <param name="archivePath">Путь к архиву.</param>
        /// <param name="outputPath">Выходная папка.</param>
        /// <param name="progress">Принимает путь текущего файла (<see cref="string"/>),
        /// а также процент выполнения операции(<see cref="double"/>).</param>
        /// <param name="needVerify">Запустить проверку целостности файлов по завершению операции</param>
        /// <param name="cancellationToken">Токен отмены задачи.</param>
        /// <returns><see cref="Task"/> асинхронной задачи.</returns>
        /// <exception cref="FileNotFoundException">Архив не найден.</exception>
        public async Task ExtractArchiveAsync(string archivePath, string outputPath, Action<string, double> progress, bool needVerify = true, CancellationToken cancellationToken = default)
        {
            if (!File.Exists(archivePath))
            {
                throw new FileNotFoundException("Архив " + archivePath + " не найден.");
            }

            // Runs before opening the archive so stale fragments never mix with this run's files.
            DeleteTempFiles(outputPath);
            using ZipArchive archive = ZipFile.OpenRead(archivePath);
            // Sizes are uncompressed, so progress tracks bytes written. For example, 30 MB done of
            // 120 MB gives 25.
            long totalSize = archive.Entries.Sum(entry => entry.Length);
            long extractedSize = 0;

            string basePath = Path.GetFullPath(outputPath);
            // The trailing separator keeps a sibling such as "Out2" from passing the prefix test
            // for "Out".
            string basePrefix = Path.EndsInDirectorySeparator(basePath)
                ? basePath
                : basePath + Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Directory entries have an empty Name; their folders are made from the file paths
                // below.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }

                string filePath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                // An entry whose resolved path leaves the output folder, as with "..\" segments or
                // a rooted name, is skipped instead of written.
                if (!filePath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogError("ExtractArchiveAsync : entry outside of output folder skipped: " + entry.FullName);
                    continue;
                }
                string? directoryPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                try
                {
                    await ExtractFileAsync(entry, filePath, cancellationToken);
                }
                catch (IOException ex)
                {
                    Logger.LogError("ExtractArchiveAsync | IOException : " + ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.LogError("ExtractArchiveAsync : " + ex.Message);
                }

                // Skipped and failed entries are counted too, so the last report reaches 100.
                extractedSize += entry.Length;
                double percentage = (double)extractedSize / totalSize * 100;
                progress?.Invoke(entry.FullName, percentage);
            }
            // A cancel during the last entry's copy is caught inside, so it is checked once more
            // before the cache records the extraction as done.
            cancellationToken.ThrowIfCancellationRequested();
            // This count includes directory entries and any entries skipped above.
            int fileCount = archive.Entries.Count;
            await VerifyCache.UpdateAsync(cache =>
            {
                cache.FileCount = fileCount;
                cache.IsNeedGameIntegrity = needVerify;
            });
        }
    }
}
