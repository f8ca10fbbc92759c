/*
 * Plugin entries that can be loaded and unloaded, each reporting success as a bool.
 */
namespace EVLAREL.ZenneVel.Models.Settings
{
    public abstract class CustomPluginEntry : PluginEntry
    {
        public abstract bool Load();
        public abstract bool Unload();
    }
}
