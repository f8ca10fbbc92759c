/*
 * Contract for loading, saving and exposing the current user settings object.
 */
using System.Threading.Tasks;
using EVLAREL.ZenneVel.Models.Settings;

namespace EVLAREL.ZenneVel.Services.UserSettings.Interfaces;

public interface IUserSettingsService
{
    Task LoadSettings();
    Task SaveSettings();
    Models.Settings.UserSettings UserSettings { get; }
}
