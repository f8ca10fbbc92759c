/*
 * Entry point: builds the service container through AddCommonServices, resolves the
 * LauncherUpdater and passes the raw command-line arguments to UpdateAsync.
 */
using Microsoft.Extensions.DependencyInjection;

namespace EVLAREL.Updater
{
    public static class Program
    {
        // args: --kind Launcher --path "%runtime.path%\%runtime.exe%"
        
        static async Task Main(string[] args)
        {
            var services = new ServiceCollection();
            services.AddCommonServices();

            var updater = services
                .BuildServiceProvider()
                .GetRequiredService<LauncherUpdater>();

            await updater.UpdateAsync(args);
        }
    }
}
