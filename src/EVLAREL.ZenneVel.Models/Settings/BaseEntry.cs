/*
 * Defines an observable settings entry whose required Name and State flag go to JSON, while
 * ExecuteName and Description are left out.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace EVLAREL.ZenneVel.Models.Settings
{
    public abstract class BaseEntry : ObservableObject
    {
        public required string Name { get; set; }
        public bool State { get; set; }
        [JsonIgnore] public string ExecuteName { get; set; }
        [JsonIgnore] public string Description { get; set; }
    }
}
