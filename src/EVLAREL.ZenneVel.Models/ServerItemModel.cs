/*
 * Describes one game server for the UI, with its name, address, port, optional saved password and
 * an observable player count. The Online text is rebuilt whenever the count changes. Brushes for
 * the server colour and a fading glow are built once from the colour given to the constructor.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EVLAREL.ZenneVel.Models;

public partial class ServerItemModel : ObservableObject
{
    [ObservableProperty]
    private int _playersCount;

    [ObservableProperty]
    private string _online;

    [ObservableProperty]
    private bool _hasPassword;

    [ObservableProperty]
    private bool _isAvailable = true;

    public ServerItemModel(string name, int playersCount, Color color, string ip, int port, string? savedPassword = null)
    {
        Name = name;
        PlayersCount = playersCount;
        Color = new SolidColorBrush(color);

        // The glow keeps the server colour and fades its alpha from 153 at the centre, to 51 at
        // 0.45, to fully transparent at the edge.
        Glow = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Avalonia.Media.Color.FromArgb(153, color.R, color.G, color.B), 0),
                new GradientStop(Avalonia.Media.Color.FromArgb(51, color.R, color.G, color.B), 0.45),
                new GradientStop(Avalonia.Media.Color.FromArgb(0, color.R, color.G, color.B), 1)
            }
        };

        IpAddress = ip;
        Port = port;

        SavedPassword = savedPassword;
        // A count of 0 equals the field's default, so the generated setter raises no change and
        // Online would stay null without this direct call.
        OnPlayersCountChanged(0);
    }

    public string Name { get; set; }

    public SolidColorBrush Color { get; set; }

    public RadialGradientBrush Glow { get; }

    public string IpAddress { get; set; }

    public int Port { get; set; }

    public string? SavedPassword { get; set; }

    partial void OnPlayersCountChanged(int value)
        => Online = $"Онлайн: {PlayersCount}";
}
