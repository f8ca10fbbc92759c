using System;
using System.IO;

namespace EVLAREL.ZenneVel.Common
{
    /// <summary>
    /// Folders and files of the launcher. Everything lives under one root in the user's local
    /// application data, so the updater and the launcher share it wherever each runs from;
    /// folders are created when asked for.
    /// </summary>
    public class ApplicationPaths
    {
        private const string ROOT_FOLDER = "EVLAREL";
        private const string MANIFEST_FILE = "evlarel_manifest.json";
        private const string ARCHIVE_FILE = "evlarel_game.zip";
        private const string CORE_FILE = "EVLARELCore.exe";

        internal string GetRootFolderPath()
            => GetFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), ROOT_FOLDER);

        public string GetCacheFolderPath() => GetFolder(GetRootFolderPath(), "cache");

        public string GetBinFolderPath() => GetFolder(GetRootFolderPath(), "bin");

        public string GetPluginsFolderPath() => GetFolder(GetRootFolderPath(), "Plugins");

        public string GetDriversFolderPath() => GetFolder(GetRootFolderPath(), "Drivers");

        public string GetCefAssetsFolderPath() => GetFolder(GetPluginsFolderPath(), "cef", "assets");

        public string GetSettingsFilePath() => Path.Combine(GetRootFolderPath(), "settings.json");

        public string GetVerifyFilePath() => Path.Combine(GetRootFolderPath(), "verify.dat");

        public string GetManifestFilePath() => Path.Combine(GetBinFolderPath(), MANIFEST_FILE);

        public string GetArchiveFilePath() => Path.Combine(GetBinFolderPath(), ARCHIVE_FILE);

        public string GetCoreFilePath() => Path.Combine(GetBinFolderPath(), CORE_FILE);

        public string GetCefAssetsArchiveFilePath() => Path.Combine(GetCacheFolderPath(), "cef_assets.zip");

        /// <summary>
        /// The updater is shipped beside the running program.
        /// </summary>
        public string GetUpdaterPath()
            => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "EVLAREL.Updater.exe" : "EVLAREL.Updater");

        private static string GetFolder(params string[] parts)
        {
            string path = Path.Combine(parts);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
