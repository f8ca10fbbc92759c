/*
 * Settings entry for a plugin that adds no members to BaseEntry.
 */
namespace EVLAREL.ZenneVel.Models.Settings;

public class PluginEntry : BaseEntry
{
    public PluginEntry() { }
}
