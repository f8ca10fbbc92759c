/*
 * Holds the player count and password flag read from a server's info reply.
 */
namespace EVLAREL.ZenneVel.Services.Peeker.Data;

public class ServerInfo
{
    public int PlayersCount { get; set; }
    public bool HasPassword { get; set; }
}
