/*
 * Shows a single-folder picker on the application's main window and returns the chosen local path.
 * It returns null when the user cancels or there is no desktop main window. Both overloads first
 * re-enter themselves on the UI thread, because the storage provider is reached through the
 * window. The parameterless overload also places the result in an "Advance Games" subfolder, which
 * it creates on disk.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EVLAREL.ZenneVel.Common.Helpers
{
    public static class OpenFolderDialogHelper
    {
        /// <summary>
        /// Returns the selected folder's local path unchanged, using the caller's dialog title.
        /// </summary>
        public static async Task<string> OpenFolderDialog(string title)
        {
            // The re-entered call runs on the UI thread and its task is awaited, so callers on any
            // thread get the same string result.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Если мы не в UI потоке, переключаемся на него
                return await Dispatcher.UIThread.InvokeAsync(() => OpenFolderDialog(title));
            }


            // Получаем главное окно приложения
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                desktop.MainWindow != null)
            {
                var storageProvider = desktop.MainWindow.StorageProvider;

                // Открыть диалог выбора папки
                var options = new FolderPickerOpenOptions
                {
                    Title = title,
                    AllowMultiple = false
                };

                // The list is empty when the dialog is cancelled, so FirstOrDefault yields null
                // and the method returns null.
                var result = await storageProvider.OpenFolderPickerAsync(options);
                var selectedFolder = result.FirstOrDefault();

                return selectedFolder?.Path.LocalPath;
            }

            // Reached when the lifetime is not a classic desktop one or no main window exists yet.
            return null;
        }

        public static async Task<string> OpenFolderDialog()
        {
            if (!Dispatcher.UIThread.CheckAccess())
            {
                // Если мы не в UI потоке, переключаемся на него
                return await Dispatcher.UIThread.InvokeAsync(OpenFolderDialog);
            }

            // Получаем главное окно приложения
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop &&
                desktop.MainWindow != null)
            {
                var storageProvider = desktop.MainWindow.StorageProvider;

                // Открыть диалог выбора папки
                var options = new FolderPickerOpenOptions
                {
                    Title = "Выберите папку для размещения игры",
                    AllowMultiple = false
                };

                var result = await storageProvider.OpenFolderPickerAsync(options);
                var selectedFolder = result.FirstOrDefault();

                // Cancelling returns null before any directory is touched.
                if (selectedFolder == null) { return null!; }

                string selectedFolderPath;
                try
                {
                    // A path containing "Advance Games" anywhere is kept; otherwise the subfolder
                    // is appended, so C:\Games becomes C:\Games\Advance Games. The test is a
                    // case-sensitive substring match.
                    selectedFolderPath = selectedFolder.Path.LocalPath.Contains("Advance Games") ? selectedFolder.Path.LocalPath : Path.Combine(selectedFolder.Path.LocalPath, "Advance Games");
                    if (!Directory.Exists(selectedFolderPath))
                    {
                        Directory.CreateDirectory(selectedFolderPath);
                    }
                    return selectedFolderPath;

                } catch
                {
                    // Builds the path from the local path of the selected folder, and creates the
                    // directory unconditionally.
                    selectedFolderPath = Path.Combine(selectedFolder.Path.LocalPath, "Advance Games");
                    Directory.CreateDirectory(selectedFolderPath);
                    return selectedFolderPath;
                }
            }

            return null;
        }
    }
}
