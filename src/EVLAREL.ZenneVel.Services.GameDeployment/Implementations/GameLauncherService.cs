using System.Diagnostics;
using System.Text;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Models.Settings;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using EVLAREL.ZenneVel.Services.GameDeployment.Exceptions;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using System.IO.MemoryMappedFiles;
using System.Security.Authentication;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416 // Проверка совместимости платформы

namespace EVLAREL.ZenneVel.Services.GameDeployment.Implementations
{
    /// <summary>
    /// Сервис запуска игры и выполнения связанных операций
    /// </summary>
    public class GameLauncherService : IGameLauncherService
    {
        private readonly IUserSettingsService userSettingsService;
        private readonly ILogger<IGameLauncherService> Logger;

        /// <summary>
        /// The "Local\" prefix scopes the name to the current session.
        /// </summary>
        private const string MapName = @"Local\EVLAREL_Auth";
        private const int MapSize = 256;
        /// <summary>
        /// Kept in a field so the named mapping stays open after this method returns; it exists
        /// only while some handle to it is open.
        /// </summary>
        private MemoryMappedFile _mmf;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="GameLauncherService"/>.
        /// </summary>
        /// <param name="userSettingsService">Сервис пользовательских настроек.</param>
        /// <param name="logger">Логгер.</param>
        public GameLauncherService(IUserSettingsService userSettingsService, ILogger<IGameLauncherService> logger)
        {
            this.userSettingsService = userSettingsService;
            this.Logger = logger;
        }

        /// <summary>
        /// Генерирует динамический ключ аутентификации на основе ID процесса и статической соли.
        /// </summary>
        /// <returns>Массив байтов, представляющий сгенерированный ключ.</returns>
        private byte[] GenerateDynamicKey()
        {
            // Because the process id is hashed in, the key differs on every launcher run.
            int processId = Process.GetCurrentProcess().Id;

            // Статическая соль
            byte[] staticSalt = Encoding.UTF8.GetBytes("STATIC_SALT_PLACEHOLDER");

            using (var sha256 = SHA256.Create())
            {
                // Salt bytes come first, then the four id bytes in machine byte order; changing
                // either order changes the key.
                byte[] combinedData = staticSalt.Concat(BitConverter.GetBytes(processId)).ToArray();
                byte[] hash = sha256.ComputeHash(combinedData);
                return hash;
            }
        }

        /// <summary>
        /// Создает объект аутентификации в разделяемой памяти, записывая ID процесса и ключ.
        /// </summary>
        /// <exception cref="AuthenticationException">Возникает при ошибке создания разделяемой памяти.</exception>
        private void CreateAuthObject()
        {
            try
            {

                // A mapping from an earlier launch is disposed first, because CreateNew fails if
                // the name is still held.
                ClearSharedMemory();
                _mmf = MemoryMappedFile.CreateNew(MapName, MapSize);

                using (var accessor = _mmf.CreateViewAccessor())
                {
                    int processId = Process.GetCurrentProcess().Id;
                    // Layout: offset 0 is the four-byte process id, offset 4 the 32-byte SHA-256
                    // key, 36 of the 256 bytes in all.
                    accessor.Write(0, processId);

                    byte[] key = GenerateDynamicKey();
                    accessor.WriteArray(4, key, 0, key.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Непредвиденная ошибка аутентификации. | " + ex.Message);
                // Any failure, including a name already taken by another process, is reported as
                // this one exception type, with the original one inside.
                throw new AuthenticationException("Непредвиденная ошибка аутентификации.", ex);
            }
        }

        /// <summary>
        /// Удаляет объект аутентификации из разделяемой памяти.
        /// </summary>
        private void ClearSharedMemory()
        {
            _mmf?.Dispose();
            _mmf = null;
        }

        /// <summary>
        /// Выполняет кастомные плагины сторонних разобработчиков.
        /// </summary>
        private void ExecuteCustomPlugins()
        {
            // Выполнение кастомных плагинов

            var pluginsList = userSettingsService.UserSettings.Plugins.OfType<CustomPluginEntry>().ToList();

            foreach (var plugin in pluginsList)
            {
                bool success = false;
                string message;
                // State true loads the plugin and false unloads it, so every listed plugin is
                // acted on each launch.
                if (plugin.State)
                {
                    message = "Load: ";
                    success = plugin.Load();
                }
                else
                {
                    message = "Unload: ";
                    success = plugin.Unload();
                }

                if (success)
                {
                    Logger?.LogInformation("{Message} Результат выполнения кастомного плагина {Name}: {Result}", message, plugin.Name, success);
                }
                else
                {
                    Logger?.LogError("{Message} Результат выполнения кастомного плагина {Name}: {Result}", message, plugin.Name, success);
                }

            }
        }

        /// <summary>
        /// Запускает игру, предварительно создав объект аутентификации и выполнив кастомные плагины.
        /// </summary>
        /// <param name="ipAddress">IP-адрес игрового сервера.</param>
        /// <param name="port">Порт.</param>
        /// <param name="userName">Имя пользователя.</param>
        /// <param name="gamePath">Путь к игре.</param>
        /// <param name="plugins">Перечень плагинов.</param>
        /// <param name="password">Пароль от сервера.</param>
        public async Task StartGame(string ipAddress, string port, string userName, string gamePath, string[] plugins, string? password = null)
        {
            // The auth object is written before the core starts, so it is already present when the
            // core runs.
            CreateAuthObject();

            ApplicationPaths path = new ApplicationPaths();
            string coreFile = path.GetCoreFilePath();
            string pluginPath = path.GetPluginsFolderPath();

            if (!File.Exists(coreFile))
            {
                throw new AdvanceCoreNotFoundError(
                    "Отсутствует исполняемый файл EVLAREL Core.\nРекомендации:\n1. Проверьте доступность ресурсов Example Project\n2.Запустите проверку целостности файлов.\nВ случае если ошибка сохраняется - обратитесь в технический раздел на форуме.");
            }

            // A trailing backslash is trimmed from the paths because, in Windows argument quoting,
            // it would escape the closing quote.
            var arguments = new List<string>
            {
                "--gamepath", gamePath.TrimEnd('\\'),
                "--ip", ipAddress,
                "--port", port,
                "--username", userName,
                "--launcherpath", pluginPath.TrimEnd('\\'),
                "--plugins", string.Join(",", plugins)
            };

            // The flag is left out entirely when there is no password, not passed empty.
            if (!string.IsNullOrEmpty(password))
            {
                arguments.Add("--password");
                arguments.Add(password);
            }

            ExecuteCustomPlugins();

            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = coreFile,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // Each item goes through ArgumentList, so values with spaces are quoted as single
            // arguments.
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = new Process();
            process.StartInfo = startInfo;
            process.Start();

            // The call waits until the core closes its output, so StartGame finishes only when the
            // game does. Both streams are read at once, so a full error pipe cannot block the core.
            Task<string> errorRead = process.StandardError.ReadToEndAsync();
            string output = await process.StandardOutput.ReadToEndAsync();
            Logger.LogInformation("EVLAREL CORE OUTPUT: " + output);

            string error = await errorRead;
            Logger.LogError("EVLAREL CORE ERROR: " + error);

            await process.WaitForExitAsync();
            // Any text at all on standard error makes the launch fail, even when the exit code is
            // zero.
            if (error != string.Empty) throw new Exception("EVLAREL CORE ERROR: " + error);
        }


    }
}
