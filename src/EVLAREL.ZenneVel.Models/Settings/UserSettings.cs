/*
 * Holds the user's launcher settings as observable properties, so bound views see each change.
 * They cover the game path, nickname, tray behaviour, selected server, plugin and graphics lists,
 * window size and state, and UI sound options.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace EVLAREL.ZenneVel.Models.Settings;

public partial class UserSettings : ObservableObject
{
    [ObservableProperty]
    private string _gamePath = "";

    [ObservableProperty]
    private string _nickName = string.Empty;

    [ObservableProperty]
    private bool _hideInTray = true;

    [ObservableProperty]
    private int _selectedServerIndex;

    /// <summary>
    /// The lists start empty rather than null. Replacing a whole list raises a property change,
    /// while item edits are reported by the collection itself.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PluginEntry> _plugins = new ObservableCollection<PluginEntry>();

    [ObservableProperty]
    private ObservableCollection<ModloaderEntry> _graphics = new ObservableCollection<ModloaderEntry>();

    [ObservableProperty]
    private double _windowWidth;

    [ObservableProperty]
    private double _windowHeight;

    // UI sounds
    [ObservableProperty]
    private bool _isUiSoundsEnabled = true;

    // UI sounds volume
    [ObservableProperty]
    private int _uiSoundsVolume = 80;

    [ObservableProperty]
    private bool _isWindowMaximized;
}
