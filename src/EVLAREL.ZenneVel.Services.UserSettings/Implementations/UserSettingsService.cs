/*
 * Holds one in-memory user settings object and stores it as indented JSON at the path given by
 * ApplicationPaths. Loading reads the file, copies every public property onto the held instance,
 * then reconciles its plugin list against a built-in set. Saving runs the same reconciliation
 * before writing. Both methods log any failure and rethrow it to the caller.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EVLAREL.ZenneVel.Common;
using EVLAREL.ZenneVel.Models.Settings;
using EVLAREL.ZenneVel.Models.Settings.CustomPlugins;
using EVLAREL.ZenneVel.Services.UserSettings.Interfaces;

namespace EVLAREL.ZenneVel.Services.UserSettings.Implementations;

public sealed class UserSettingsService : IUserSettingsService
{
    private ILogger<IUserSettingsService> _logger;
    private readonly ApplicationPaths _applicationPaths;

    public UserSettingsService(ILogger<IUserSettingsService> logger)
    {
        _logger = logger;
        _applicationPaths = new ApplicationPaths();
        // Starts from defaults so the property is never null; loading overwrites its properties in
        // place rather than replacing the instance.
        UserSettings = new Models.Settings.UserSettings();
    }

    public Models.Settings.UserSettings UserSettings { get; }

    /// <summary>
    /// Matches entries by Name. A match takes ExecuteName and Description from the reference, and a
    /// match of a different runtime type is replaced by the reference but keeps its State. Names
    /// missing from the target are added, and names absent from the reference are removed.
    /// </summary>
    private void CheckBaseEntries<T>(ICollection<T> targetCollection, List<T> referenceEntries) where T : BaseEntry
    {
        // Iterates a copy because the loop removes and adds entries.
        foreach (var entry in targetCollection.ToList())
        {
            var referenceEntry = referenceEntries.FirstOrDefault(r => r.Name == entry.Name);
            if (referenceEntry == null)
                continue;

            entry.ExecuteName = referenceEntry.ExecuteName;
            entry.Description = referenceEntry.Description;

            // For example, a stored plain PluginEntry named DXVK differs from the reference
            // VulkanApiPluginEntry, so the reference object takes its place and inherits the
            // stored State.
            if (entry.GetType() != referenceEntry.GetType())
            {
                referenceEntry.State = entry.State;
                targetCollection.Remove(entry);
                targetCollection.Add(referenceEntry);
                continue;
            }
        }

        var missingEntries = referenceEntries.ExceptBy(targetCollection.Select(up => up.Name),x => x.Name).ToList();

        var extraneousEntries = targetCollection.ExceptBy(referenceEntries.Select(x => x.Name), p => p.Name).ToList();
        foreach (var entry in extraneousEntries)
            targetCollection.Remove(entry);

        foreach (var missing in missingEntries) targetCollection.Add(missing);
    }

    private void CheckPlugins()
    {
        // Rebuilt on each call so the Vulkan entry gets the GamePath that is current at that
        // moment, which after a load is the loaded one.
        var predefinedPlugins = new List<PluginEntry>
        {
            new()
            {
                Name = "Улучшенные интерфейсы(CEF)",
                State = true,
                ExecuteName = "cef.dll",
                Description = "Этот плагин включает улучшенные интерфейсы такие как новый телефон, HUD, инвентарь, игровые меню и т.д.\n" +
                              "Плагин находится в режиме beta-тестирования - может работать нестабильно.\n" +
                              "При первой активации CEF, на некоторых ПК надо зайти в игру, дождаться загрузки приветственного сообщения " +
                              "и перезайти в игру через /q (Или ESC -> Выйти из игры)."
            },
            new()
            {
                Name = "Голосовой чат",
                State = true,
                ExecuteName = "voice.dll",
                Description = "Используйте микрофон для общения с другими игроками. Настройки в игре на клавишу F9"
            },
            new VulkanApiPluginEntry(UserSettings.GamePath)
            {
                Name = "DXVK",
                State = false,
                ExecuteName = "d3d9.dll",
                Description = "Переводит игру с устаревшего DirectX 9 на современный графический API Vulkan (через DXVK).\n" +
                              "Повышает плавность, устраняет микрофризы и увеличивает FPS.\n" +
                              "Внимание: на старых видеокартах без поддержки Vulkan игра может не запуститься."
            }
        };
        CheckBaseEntries(UserSettings.Plugins, predefinedPlugins);
    }

    private void UpdateSettings(Models.Settings.UserSettings? loaded)
    {
        // Deserialize yields null for a file holding JSON null, and the settings then stay
        // unchanged.
        if (loaded == null)
            return;

        // Copies references, not clones, so collections on the held object become the loaded
        // object's instances before CheckPlugins edits them.
        foreach (var sourceProperty in typeof(Models.Settings.UserSettings).GetProperties())
        {
            var value = sourceProperty.GetValue(loaded);
            sourceProperty.SetValue(UserSettings, value);
        }

        CheckPlugins();
    }

    public async Task LoadSettings()
    {
        try
        {
            // With no file yet, the constructor defaults remain and plugins are not reconciled.
            if (!File.Exists(_applicationPaths.GetSettingsFilePath()))
                return;

            var jsonString = await File.ReadAllTextAsync(_applicationPaths.GetSettingsFilePath());
            var loadedSettings = JsonSerializer.Deserialize<Models.Settings.UserSettings>(jsonString);

            UpdateSettings(loadedSettings);
        }
        catch (Exception ex)
        {
            // Logs only the message and rethrows, so the caller still sees the failure.
            _logger.LogError($"Load settings failed: {ex.Message}");
            throw;
        }
    }

    public async Task SaveSettings()
    {
        try
        {
            var location = _applicationPaths.GetSettingsFilePath();
            // Passing the live instance assigns each property to itself, so in effect this call
            // only reconciles the plugin list before it is written.
            UpdateSettings(UserSettings);
            var jsonString = JsonSerializer.Serialize(UserSettings, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(location, jsonString);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Save settings failed: {ex.Message}");
            throw;
        }
    }
}
