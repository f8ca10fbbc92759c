/*
 * When running as a desktop app, builds the service container, shows the main window bound to the
 * view model, wires shutdown both ways and starts the launcher's startup without awaiting it. A
 * close command from the view model shuts the app down on the UI thread, and app shutdown cancels
 * the tasks queued on the initialization service.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using EVLAREL.ZenneVel.Launcher.ViewModels;
using EVLAREL.ZenneVel.Services.Initializer.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace EVLAREL.ZenneVel.Launcher
{
    public partial class App : Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var services = new ServiceCollection();
                services.AddLauncherServices();
                var provider = services.BuildServiceProvider();

                var viewModel = provider.GetRequiredService<MainWindowViewModel>();
                desktop.MainWindow = new MainWindow { DataContext = viewModel };

                // Апдейтер закрывает лаунчер командой CLOSE через канал
                viewModel.CloseRequested += () => Dispatcher.UIThread.Post(() => desktop.Shutdown());
                // Shutdown cancels the pending initialization tasks through the same singleton the
                // view model queued them on.
                desktop.ShutdownRequested += (_, _) => provider.GetRequiredService<IInitializationService>().CancelPendingTasks();

                // The task is discarded; StartAsync catches its own exceptions, so none is lost
                // unobserved.
                _ = viewModel.StartAsync();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
