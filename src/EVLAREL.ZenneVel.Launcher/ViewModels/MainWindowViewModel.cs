/*
 * Drives the main window. On start it loads settings, queues news and server loading, checks for a
 * launcher update and, when the updater is not run, queues the launcher state flow, then listens
 * on a named pipe for the updater's close command, all as tasks of the initialization service.
 * Flow state and progress events are posted to the UI thread into the bound properties. The single
 * action button either advances the flow or, in the ready state, saves settings and starts the
 * game before restarting the flow at the running-game check.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EVLAREL.Updater.Core.Interfaces;
using EVLAREL.Updater.Core.Types;
using EVLAREL.ZenneVel.Models;
using EVLAREL.ZenneVel.Models.Settings;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.Initializer.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Implementations;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.News.Interfaces;
using EVLAREL.ZenneVel.Services.Peeker.Interfaces;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Launcher.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// The pipe name the updater connects to; both sides must use the same string.
        /// </summary>
        private const string PIPE_NAME = "Advance Launcher Pipe";
        /// <summary>
        /// Read from the launcher's own folder, not from the application data root.
        /// </summary>
        private const string SERVERS_FILE = "servers.json";

        private readonly IUserSettingsService _userSettingsService;
        private readonly IUpdateHandler _updateHandler;
        private readonly LauncherFlow _flow;
        private readonly IInitializationService _initializationService;
        private readonly INewsService _newsService;
        private readonly IPeekerService _peekerService;
        private readonly IGameLauncherService _gameLauncherService;
        private readonly ILogger<MainWindowViewModel> _logger;

        [ObservableProperty]
        private string? _stateMessage;

        [ObservableProperty]
        private string? _additionalMessage;

        [ObservableProperty]
        private double _progress;

        [ObservableProperty]
        private string? _actionText;

        [ObservableProperty]
        private bool _isActionEnabled;

        public MainWindowViewModel(
            IUserSettingsService userSettingsService,
            IUpdateHandler updateHandler,
            LauncherFlow flow,
            IInitializationService initializationService,
            INewsService newsService,
            IPeekerService peekerService,
            IGameLauncherService gameLauncherService,
            ILogger<MainWindowViewModel> logger)
        {
            _userSettingsService = userSettingsService;
            _updateHandler = updateHandler;
            _flow = flow;
            _initializationService = initializationService;
            _newsService = newsService;
            _peekerService = peekerService;
            _gameLauncherService = gameLauncherService;
            _logger = logger;

            // Flow events can arrive on worker threads; posting keeps every bound property change
            // on the UI thread.
            _flow.StateChanged += state => Dispatcher.UIThread.Post(() => ShowState(state));
            _flow.ProgressChanged += (message, progress) => Dispatcher.UIThread.Post(() =>
            {
                AdditionalMessage = message;
                Progress = progress;
            });
        }

        public ObservableCollection<NewsItemModel> News { get; } = [];

        public ObservableCollection<ServerItemModel> Servers { get; } = [];

        /// <summary>
        /// The settings object is bound as a whole; raising PropertyChanged for it makes the
        /// controls read it again.
        /// </summary>
        public Models.Settings.UserSettings Settings => _userSettingsService.UserSettings;

        /// <summary>
        /// Версия лаунчера, которую сверяет проверка обновления.
        /// </summary>
        public static string Version => typeof(MainWindowViewModel).Assembly.GetName().Version!.ToString(3);

        /// <summary>
        /// Апдейтер закрывает лаунчер командой CLOSE.
        /// </summary>
        public event Action? CloseRequested;

        /// <summary>
        /// Настройки, проверка обновления, затем сценарий лаунчера и ожидание команды апдейтера.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                // Settings load first because the choice of the first flow state below reads
                // GamePath from them.
                await _userSettingsService.LoadSettings();
                // The news task ignores the cancellation token it is given.
                _initializationService.AddInitTask(_ => LoadNewsAsync());
                _initializationService.AddInitTask(LoadServersAsync);

                // When RunUpdater reports true the game flow is not queued, and the launcher only
                // shows the update message and waits for the close command.
                if (!await RunUpdaterIfNeededAsync())
                {
                    // With no game folder saved, the flow starts by asking for one; otherwise it
                    // starts by checking whether the game is already running.
                    _initializationService.AddInitTask(_ => string.IsNullOrWhiteSpace(_userSettingsService.UserSettings.GamePath)
                        ? _flow.RunAsync<ChooseGameFolderState>()
                        : _flow.RunAsync<CheckingGameRunningState>());
                }

                // Queued in both cases, so the updater can close the launcher whether or not an
                // update was started.
                _initializationService.AddInitTask(ListenForCloseAsync);
                // A cancelled wait ends quietly through the first catch; any other failure is only
                // logged.
                await _initializationService.WaitForInitializationAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка запуска лаунчера");
            }
        }

        /// <summary>
        /// Запускает апдейтер, если сервер сообщает об обновлении; без сервера запуск продолжается.
        /// </summary>
        private async Task<bool> RunUpdaterIfNeededAsync()
        {
            try
            {
                // UpdateKind.None means no update: no message is shown and startup goes on to the
                // game flow.
                var (serverVersion, updateKind) = await _updateHandler.IsNeedUpdate(Version);
                if (updateKind == UpdateKind.None)
                {
                    return false;
                }

                var updateInfo = await _updateHandler.GetUpdateInfoAsync(CancellationToken.None);
                Dispatcher.UIThread.Post(() =>
                {
                    StateMessage = "Обновление лаунчера";
                    // The message written for the server's version comes first; otherwise the
                    // default text, or null when no update info came back.
                    AdditionalMessage = updateInfo?.GetMessageForVersion(serverVersion) ?? updateInfo?.DefaultMessage;
                    IsActionEnabled = false;
                });

                // The result goes back to StartAsync, where true skips queuing the game flow.
                return _updateHandler.RunUpdater(Environment.ProcessPath!, (int)updateKind);
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreachable server, counts as no update so the launcher
                // still starts.
                _logger.LogError("Не удалось проверить обновление | {Message}", ex.Message);
                return false;
            }
        }

        private async Task ListenForCloseAsync(CancellationToken cancellationToken)
        {
            // Each pass creates a new single-instance server; a client that sends anything other
            // than CLOSE is dropped and the loop waits for the next connection.
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Cancelling the token ends the wait with OperationCanceledException, which ends
                // the loop and the task.
                await pipe.WaitForConnectionAsync(cancellationToken);

                using var reader = new StreamReader(pipe);
                // Only the first line is compared, exactly: for example "close" in lower case does
                // not match.
                if (await reader.ReadLineAsync(cancellationToken) == "CLOSE")
                {
                    _logger.LogInformation("Получена команда на закрытие лаунчера.");
                    CloseRequested?.Invoke();
                    return;
                }
            }
        }

        private async Task LoadNewsAsync()
        {
            var news = await _newsService.GetNewsItem();
            // Items are added on the UI thread because the collection is bound to the window.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var item in news)
                {
                    News.Add(item);
                }
            });
        }

        /// <summary>
        /// Серверы из servers.json рядом с лаунчером и их онлайн.
        /// </summary>
        private async Task LoadServersAsync(CancellationToken cancellationToken)
        {
            // A missing or unreadable file throws out of this task to the initialization service.
            var json = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, SERVERS_FILE), cancellationToken);
            // A JSON null gives an empty list, so no servers are shown.
            var entries = JsonSerializer.Deserialize<List<ServerEntry>>(json) ?? [];

            // Filling runs on the UI thread; the returned copy lets the pings below run without
            // touching the bound collection.
            var servers = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                foreach (var entry in entries)
                {
                    // The player count starts at 0 until a ping fills it; Color.Parse throws on a
                    // color string it cannot read.
                    Servers.Add(new ServerItemModel(entry.Name, 0, Color.Parse(entry.Color), entry.Address, entry.Port));
                }

                // Выбор сервера из настроек применяется заново, когда список заполнен
                OnPropertyChanged(nameof(Settings));
                return Servers.ToList();
            });

            // All servers are pinged at once; each ping catches its own errors, so one failure
            // does not stop the others.
            await Task.WhenAll(servers.Select(server => PeekServerAsync(server, cancellationToken)));
        }

        private async Task PeekServerAsync(ServerItemModel server, CancellationToken cancellationToken)
        {
            try
            {
                // Linked to the caller's token, so both shutdown and the five-second limit stop
                // the ping; the limit covers the name lookup and the query together.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));

                // IP-адресу разрешение имени не нужно
                string ip = IPAddress.TryParse(server.IpAddress, out _)
                    ? server.IpAddress
                    : await _peekerService.GetIpFromGoogleDns(server.IpAddress, timeout.Token);
                var info = await _peekerService.GetServerOnline(ip, server.Port, timeout.Token);

                Dispatcher.UIThread.Post(() =>
                {
                    server.PlayersCount = info.PlayersCount;
                    server.HasPassword = info.HasPassword;
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Сервер {Name} недоступен | {Message}", server.Name, ex.Message);
                // Any failure, a timeout included, marks only this server as unavailable.
                Dispatcher.UIThread.Post(() => server.IsAvailable = false);
            }
        }

        [RelayCommand]
        private void OpenNews(NewsItemModel news)
        {
            try
            {
                // With shell execution the OS opens the slug with its default handler, for example
                // a browser for a web address.
                Process.Start(new ProcessStartInfo(news.Slug) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Не удалось открыть новость {Slug} | {Message}", news.Slug, ex.Message);
            }
        }

        private async Task PlayAsync()
        {
            try
            {
                // Settings are saved first, so the chosen server, nickname and plugins persist
                // even when the start fails.
                await _userSettingsService.SaveSettings();

                // An index outside the server list throws and lands in the catch below, whose
                // message is shown to the user.
                var server = Servers[Settings.SelectedServerIndex];
                // Only enabled plugins that are not custom entries are passed, by their executable
                // names.
                string[] plugins = Settings.Plugins
                    .Where(p => p.State && p is not CustomPluginEntry)
                    .Select(p => p.ExecuteName)
                    .ToArray();

                await _gameLauncherService.StartGame(server.IpAddress, server.Port.ToString(), Settings.NickName,
                    Settings.GamePath, plugins, server.SavedPassword);
                // After the game starts, the flow is restarted at the running-game check.
                await _flow.RunAsync<CheckingGameRunningState>();
            }
            catch (Exception ex)
            {
                _logger.LogError("Не удалось запустить игру | {Message}", ex.Message);
                // PlayAsync is reached from the action command, so the error text is set here
                // without posting to the UI thread.
                AdditionalMessage = ex.Message;
            }
        }

        private void ShowState(ILauncherState state)
        {
            StateMessage = state.StateMessage;
            // An offline ready state replaces its own message with a notice that the game starts
            // without a file check.
            AdditionalMessage = state is ReadyToPlayState { IsOffline: true }
                ? "Нет соединения с сервером: запуск без проверки файлов"
                : state.AdditionalMessage;
            Progress = state.Progress;
            ActionText = state.ActionText;
            // The action button is enabled only while the current state waits for the user.
            IsActionEnabled = state.IsAwaitingUserAction;
        }

        [RelayCommand]
        private async Task ActAsync()
        {
            // У состояния готовности нет перехода: его кнопка — запуск игры
            if (_flow.Current is ReadyToPlayState)
            {
                await PlayAsync();
                return;
            }

            // Every other state handles the press through the flow.
            await _flow.ActAsync();
        }

        /// <summary>
        /// Shape of each entry in servers.json; System.Text.Json matches property names
        /// case-sensitively by default, so the JSON keys must match these names.
        /// </summary>
        private sealed record ServerEntry(string Name, string Color, string Address, int Port);
    }
}
