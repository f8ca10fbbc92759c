/*
 * Registers every service, launcher state and the view model in one container, with logging sent
 * to the file logger. Settings, game launching, initialization, the installed-mods store, the
 * state flow and the main view model get one instance per container. Most other services and every
 * launcher state are transient, so each resolution gets a new object.
 */
using EVLAREL.Updater.Core.Implementations;
using EVLAREL.Updater.Core.Interfaces;
using EVLAREL.ZenneVel.Common.Log;
using EVLAREL.ZenneVel.Launcher.ViewModels;
using EVLAREL.ZenneVel.Services.Downloader.Implementations;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.GameDeployment.Implementations;
using EVLAREL.ZenneVel.Services.GameDeployment.Interfaces;
using EVLAREL.ZenneVel.Services.Initializer.Implementations;
using EVLAREL.ZenneVel.Services.Initializer.Interfaces;
using EVLAREL.ZenneVel.Services.LauncherState.Implementations;
using EVLAREL.ZenneVel.Services.LauncherState.Implementations.Factory;
using EVLAREL.ZenneVel.Services.LauncherState.Interfaces.Factory;
using EVLAREL.ZenneVel.Services.Manifest.Implementations;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.Modification.Implementations;
using EVLAREL.ZenneVel.Services.Modification.Interfaces;
using EVLAREL.ZenneVel.Services.News.Implementations;
using EVLAREL.ZenneVel.Services.News.Interfaces;
using EVLAREL.ZenneVel.Services.Peeker.Implementations;
using EVLAREL.ZenneVel.Services.Peeker.Interfaces;
using EVLAREL.ZenneVel.Services.UserSettings.Implementations;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Implementations;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Launcher
{
    public static class ServiceCollectionExtensions
    {
        public static void AddLauncherServices(this IServiceCollection services)
        {
            // This single client is handed to every service whose constructor asks for an
            // HttpClient, so connections are reused.
            services.AddSingleton(new HttpClient());

            // Один экземпляр настроек на всё приложение
            services.AddSingleton<IUserSettingsService, UserSettingsService>();
            // Transient: each consumer gets its own instance, but a singleton that depends on one
            // keeps that instance for the app's life.
            services.AddTransient<IVerifyCacheService, VerifyCacheService>();
            services.AddTransient<IManifestService, ManifestService>();
            services.AddTransient<IDownloaderService, DownloaderService>();
            services.AddTransient<ICefAssetsService, CefAssetsService>();
            services.AddTransient<IGameCheckerService, GameCheckerService>();
            services.AddTransient<IGameDriverService, GameDriverService>();
            services.AddTransient<IGameExtractorService, GameExtractorService>();
            // Singleton, so every consumer that starts or watches the game shares one object.
            services.AddSingleton<IGameLauncherService, GameLauncherService>();
            services.AddTransient<IUpdateHandler, UpdateHandler>();
            services.AddTransient<IPeekerService, PeekerService>();
            services.AddTransient<INewsService, NewsService>();
            // Must be a singleton: App resolves it at shutdown to cancel tasks and has to get the
            // same instance the view model queued them on.
            services.AddSingleton<IInitializationService, InitializationService>();
            // One store shared by all consumers; its file lock is static, so access stays
            // serialised across instances.
            services.AddSingleton<IInstalledModsStore, InstalledModsStore>();
            services.AddTransient<IModificationService, ModificationService>();

            // Каждый шаг получает новый экземпляр состояния
            services.AddTransient<CheckingGameRunningState>();
            services.AddTransient<CheckFileServerStatusState>();
            services.AddTransient<NoConnectionState>();
            services.AddTransient<CheckingFilesState>();
            services.AddTransient<NeedUpdateState>();
            services.AddTransient<DownloadingState>();
            services.AddTransient<CheckingGameIntegrityState>();
            services.AddTransient<ExtractingState>();
            services.AddTransient<CheckingDriverState>();
            services.AddTransient<RestoreGameState>();
            services.AddTransient<ChooseGameFolderState>();
            services.AddTransient<MonitoringGameState>();
            services.AddTransient<ReadyToPlayState>();
            services.AddTransient<RetryState>();
            // Transitions, the state factory and the flow are shared, so the whole app steps
            // through one flow whose current state the view model reads.
            services.AddSingleton<LauncherTransitions>();
            services.AddSingleton<IStateFactory, StateFactory>();
            services.AddSingleton<LauncherFlow>();

            // Singleton, so App and any other consumer get the same model that the window is bound
            // to.
            services.AddSingleton<MainWindowViewModel>();

            // The file provider created here is the only provider this method adds; every
            // ILogger<T> in the container writes through it.
            services.AddLogging(builder =>
            {
                builder.AddProvider(new FileLoggerProvider());
            });
        }
    }
}
