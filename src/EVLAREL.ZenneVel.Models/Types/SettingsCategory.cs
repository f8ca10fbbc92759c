namespace EVLAREL.ZenneVel.Models.Types
{
    /// <summary>
    /// Enumeration of available settings categories.
    /// </summary>
    public enum SettingsCategory
    {
        /// <summary>General application settings.</summary>
        General,
        /// <summary>Plugin management settings.</summary>
        Plugins
    }
}
