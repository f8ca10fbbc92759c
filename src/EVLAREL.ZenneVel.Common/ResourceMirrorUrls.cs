using System;
using System.Collections.Generic;
using System.Linq;

namespace EVLAREL.ZenneVel.Common
{
    /// <summary>
    /// Mirrors of the launcher's file server, in the order they are tried. The environment
    /// variable EVLAREL_MIRROR (a base URL, or several separated by ';') replaces the list.
    /// </summary>
    public static class ResourceMirrorUrls
    {
        private const string MIRROR_VARIABLE = "EVLAREL_MIRROR";
        private const string MANIFEST_FILE = "evlarel_manifest.json";

        private static readonly string[] Mirrors =
        [
            "https://cdn1.launcher.example",
            "https://cdn2.launcher.example"
        ];

        private static IEnumerable<string> GetMirrors()
        {
            string? mirror = Environment.GetEnvironmentVariable(MIRROR_VARIABLE);
            return string.IsNullOrWhiteSpace(mirror)
                ? Mirrors
                : mirror.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        public static IEnumerable<string> GetManifestUrls() => GetLauncherDataFileUrls(MANIFEST_FILE);

        /// <summary>
        /// Launcher data lives under &lt;mirror&gt;/launcher/.
        /// </summary>
        public static IEnumerable<string> GetLauncherDataFileUrls(string name)
            => GetMirrors().Select(m => $"{m.TrimEnd('/')}/launcher/{name.TrimStart('/')}").ToList();

        /// <summary>
        /// Mods live under &lt;mirror&gt;/mods/.
        /// </summary>
        public static IEnumerable<string> GetModsFileUrls(string path)
            => GetMirrors().Select(m => $"{m.TrimEnd('/')}/mods/{path.TrimStart('/')}").ToList();
    }
}
