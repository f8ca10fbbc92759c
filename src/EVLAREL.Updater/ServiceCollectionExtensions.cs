/*
 * Registers the updater's services in the container: one shared HttpClient, transient downloader,
 * manifest, update handler and cache verification services, a single LauncherUpdater, and logging
 * that writes through FileLoggerProvider.
 */
using EVLAREL.ZenneVel.Common.Log;
using EVLAREL.ZenneVel.Services.Downloader.Implementations;
using EVLAREL.ZenneVel.Services.Downloader.Interfaces;
using EVLAREL.ZenneVel.Services.Manifest.Implementations;
using EVLAREL.ZenneVel.Services.Manifest.Interfaces;
using EVLAREL.ZenneVel.Services.VerifyCache.Implementations;
using EVLAREL.ZenneVel.Services.VerifyCache.Interfaces;
using EVLAREL.Updater.Core.Implementations;
using EVLAREL.Updater.Core.Interfaces;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EVLAREL.Updater
{
    public static class ServiceCollectionExtensions
    {
        public static void AddCommonServices(this IServiceCollection services)
        {
            // The instance is created here at registration and shared by every consumer that asks
            // for HttpClient.
            services.AddSingleton(new HttpClient());
            services.AddTransient<IDownloaderService, DownloaderService>();
            services.AddTransient<IManifestService, ManifestService>();
            services.AddTransient<IUpdateHandler, UpdateHandler>();
            services.AddTransient<IVerifyCacheService, VerifyCacheService>();
            
            // As a singleton, LauncherUpdater receives its transient dependencies once, when it is
            // first resolved.
            services.AddSingleton<LauncherUpdater>();
            
            services.AddLogging(builder =>
            {
                builder.AddProvider(new FileLoggerProvider());
            });
        }
    }
}
