/*
 * Adds nothing to BaseEntry, so creating one still requires setting Name.
 */
namespace EVLAREL.ZenneVel.Models.Settings
{
    public class ModloaderEntry : BaseEntry
    {
        public ModloaderEntry()
        {
            
        }
    }
}
