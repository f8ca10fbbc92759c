using System.IO.Pipes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EVLAREL.Updater.Core.Interfaces;
using EVLAREL.Updater.Core.Types;
using EVLAREL.ZenneVel.Services.Initializer.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Implementations;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Launcher.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        private const string PIPE_NAME = "Advance Launcher Pipe";

        private readonly IUserSettingsService _userSettingsService;
        private readonly IUpdateHandler _updateHandler;
        private readonly LauncherFlow _flow;
        private readonly IInitializationService _initializationService;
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
            ILogger<MainWindowViewModel> logger)
        {
            _userSettingsService = userSettingsService;
            _updateHandler = updateHandler;
            _flow = flow;
            _initializationService = initializationService;
            _logger = logger;

            _flow.StateChanged += state => Dispatcher.UIThread.Post(() => ShowState(state));
            _flow.ProgressChanged += (message, progress) => Dispatcher.UIThread.Post(() =>
            {
                AdditionalMessage = message;
                Progress = progress;
            });
        }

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
                await _userSettingsService.LoadSettings();

                if (!await RunUpdaterIfNeededAsync())
                {
                    _initializationService.AddInitTask(_ => string.IsNullOrWhiteSpace(_userSettingsService.UserSettings.GamePath)
                        ? _flow.RunAsync<ChooseGameFolderState>()
                        : _flow.RunAsync<CheckingGameRunningState>());
                }

                _initializationService.AddInitTask(ListenForCloseAsync);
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
                var (serverVersion, updateKind) = await _updateHandler.IsNeedUpdate(Version);
                if (updateKind == UpdateKind.None)
                {
                    return false;
                }

                var updateInfo = await _updateHandler.GetUpdateInfoAsync(CancellationToken.None);
                Dispatcher.UIThread.Post(() =>
                {
                    StateMessage = "Обновление лаунчера";
                    AdditionalMessage = updateInfo?.GetMessageForVersion(serverVersion) ?? updateInfo?.DefaultMessage;
                    IsActionEnabled = false;
                });

                return _updateHandler.RunUpdater(Environment.ProcessPath!, (int)updateKind);
            }
            catch (Exception ex)
            {
                _logger.LogError("Не удалось проверить обновление | {Message}", ex.Message);
                return false;
            }
        }

        private async Task ListenForCloseAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(cancellationToken);

                using var reader = new StreamReader(pipe);
                if (await reader.ReadLineAsync(cancellationToken) == "CLOSE")
                {
                    _logger.LogInformation("Получена команда на закрытие лаунчера.");
                    CloseRequested?.Invoke();
                    return;
                }
            }
        }

        private void ShowState(ILauncherState state)
        {
            StateMessage = state.StateMessage;
            AdditionalMessage = state is ReadyToPlayState { IsOffline: true }
                ? "Нет соединения с сервером: запуск без проверки файлов"
                : state.AdditionalMessage;
            Progress = state.Progress;
            ActionText = state.ActionText;
            IsActionEnabled = state.IsAwaitingUserAction;
        }

        [RelayCommand]
        private async Task ActAsync()
        {
            // У состояния готовности нет перехода: его кнопка — запуск игры
            if (_flow.Current is ReadyToPlayState)
            {
                return;
            }

            await _flow.ActAsync();
        }
    }
}
