/*
 * Updates a launcher executable in place and then restarts it. UpdateAsync reads --kind and --path
 * from the command line and may refresh payload files through IUpdateHandler. For a launcher
 * update it downloads the new executable into the cache folder, asks the running launcher to exit
 * over a named pipe, and moves the download over the old file with retries. Its finally block
 * deletes any leftover download, sends the close command if it was not yet sent, and starts the
 * launcher from --path.
 */
using System.Diagnostics;
using System.IO.Pipes;

using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Services.Downloader.Data;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.Updater.Core.Interfaces;
using EVLAREL.Updater.Core.Types;

using Microsoft.Extensions.Logging;

namespace EVLAREL.Updater
{
    public sealed class LauncherUpdater
    {
        private readonly IDownloaderService _downloaderService;
        private readonly IUpdateHandler _updateHandler;
        private readonly ILogger<LauncherUpdater> _logger;
        /// <summary>
        /// The client connects to a local pipe of this name, so the running launcher must serve a
        /// pipe with exactly the same name for the close command to arrive.
        /// </summary>
        private const string PIPE_NAME = "Advance Launcher Pipe";

        private readonly ApplicationPaths _applicationPaths;
        
        private const string LAUNCHER_NAME = "Advance Launcher.exe";

        public LauncherUpdater(
            IDownloaderService downloaderService,
            IUpdateHandler updateHandler,
            ILogger<LauncherUpdater> logger)
        {
            _downloaderService = downloaderService;
            _updateHandler = updateHandler;
            _logger = logger;
            _applicationPaths = new();
        }

        public async Task UpdateAsync(string[] args)
        {
            _logger.LogInformation("Launcher update started");

            Dictionary<string, string> arguments = ParseArguments(args);
            _logger.LogInformation("Args exist? : " + string.Join(",", arguments));

            UpdateKind updateKind = UpdateKind.None;

            var launcherPath = arguments.TryGetValue("path", out var launcherPathValue)
                ? launcherPathValue.Trim()
                : string.Empty;

            var currentLauncherName = Path.GetFileName(launcherPath);

            if (!arguments.TryGetValue("kind", out var updateKindValue) ||
                !Enum.TryParse(updateKindValue, true, out updateKind))
            {
                // Thrown before the try block, so a missing or unparsable kind ends the process
                // without closing or restarting the launcher.
                throw new ArgumentException("Не удалось расшифровать UpdateKind");
            }

            var tempPath = _applicationPaths.GetCacheFolderPath();

            // Example: cache folder C:\cache and path D:\app\Launcher.exe give
            // C:\cache\Launcher.exe as the download target.
            var newLauncherPath = Path
                .Combine(tempPath, currentLauncherName).Trim();

            bool alreadyClosed = false;
            
            try
            {
                if (updateKind.HasFlag(UpdateKind.Payload))
                {
                    _logger.LogInformation("Обновление файлов к загрузке");
                    await _updateHandler.UpdateLauncherVerify();
                }

                if (updateKind.HasFlag(UpdateKind.Launcher))
                {
                    _logger.LogInformation("Загрузка новой версии лаунчера.");
                    await _downloaderService.DownloadFiles(
                        [new DownloadData { ServerPath = LAUNCHER_NAME, FileSource = LAUNCHER_NAME, DestinationPath = newLauncherPath }],
                        (_, _) => { }, CancellationToken.None);
                    _logger.LogInformation($"Новая версия загружена: {tempPath}");
                    
                    // Загрузили новый запускатор, закрываем текущий Advance Launcher
                    await SendCloseCommandAsync();
                    // The pause gives the launcher time to exit and release its executable before
                    // the file is overwritten.
                    await Task.Delay(1000);
                    // Keeps the finally block from sending the close command a second time.
                    alreadyClosed = true;

                    // Заменяем файл запускатора другим из кэша
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            // Новый файл получает права прежнего, иначе вне Windows его нельзя запустить
                            if (!OperatingSystem.IsWindows())
                                File.SetUnixFileMode(newLauncherPath, File.GetUnixFileMode(launcherPath));
                            // Overwrite replaces the old executable; because the download is
                            // moved, not copied, the finally block later finds no leftover file.
                            File.Move(newLauncherPath, launcherPath, true);
                            _logger.LogInformation("Замена файла лаунчера успешно завершена.");
                            return;
                        }
                        catch (IOException ex)
                        {
                            // Only IOException is retried; other exceptions go to the outer catch.
                            // Ten attempts with 500 ms pauses wait about five seconds at most, and
                            // if all fail the finally block removes the download.
                            _logger.LogWarning("Попытка замены #{Attempt} ошибка: {Message}", i + 1, ex.Message);
                            Thread.Sleep(500);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Failures are logged and swallowed so the finally block can still restart the
                // existing launcher.
                _logger.LogError("Не удалось обновить файл лаунчера.");
            }
            finally
            {
                // The file is still here only when the download finished but the move did not, for
                // example after ten failed attempts.
                if (File.Exists(newLauncherPath))
                {
                    // Если была ошибка, просто закрываем лаунчер и удаляем загруженный файл
                    File.Delete(newLauncherPath);
                }

                // Reached for payload-only updates or failures before the close step, so the
                // running launcher is asked to exit before a new instance starts.
                if (!alreadyClosed)
                {
                    await SendCloseCommandAsync();
                    await Task.Delay(1000);
                }

                // The launcher is started from --path whatever happened after the kind was parsed;
                // a missing file makes RunLauncher throw from inside this finally block.
                bool success = RunLauncher(launcherPath);
                _logger.LogInformation("Состояние запуска лаунчера: {success}", success);
            }
        }

        private bool RunLauncher(string launcherPath)
        {
            if (!File.Exists(launcherPath))
                throw new FileNotFoundException("Could not find launcher executable.");

            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = launcherPath,
                    UseShellExecute = true
                }
            };

            return process.Start();
        }

        private Dictionary<string, string> ParseArguments(string[] args)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string? currentKey = null;

            foreach (var arg in args)
            {
                // Example: --kind Launcher --path C:\app\L.exe gives {kind: Launcher, path:
                // C:\app\L.exe}; a key with no value keeps an empty string, a value without a
                // preceding key is ignored, and a repeated key keeps its last value.
                if (arg.StartsWith("--"))
                {
                    currentKey = arg.Substring(2).ToLower();
                    dict[currentKey] = string.Empty;
                }
                else if (currentKey != null)
                {
                    dict[currentKey] = arg;
                    currentKey = null;
                }
            }

            return dict;
        }

        private async Task SendCloseCommandAsync()
        {
            try
            {
                _logger.LogInformation("Отправка команды на закрытие лаунчера.");
                // ConnectAsync waits up to 3000 ms; a timeout or write error is only logged, so
                // updating continues even when no launcher is listening.
                await using var pipeClient = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.Out);
                await pipeClient.ConnectAsync(3000);

                await using var writer = new StreamWriter(pipeClient) { AutoFlush = true };
                await writer.WriteLineAsync("CLOSE");
            }
            catch
            {
                _logger.LogError("Не удалось отправить команду на закрытие.");
            }
        }
    }
}
