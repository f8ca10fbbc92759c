/*
 * Contract for resolving a hostname to an IP string and querying that server's player count and
 * password status.
 */
using EVLAREL.ZenneVel.Services.Peeker.Data;

namespace EVLAREL.ZenneVel.Services.Peeker.Interfaces;

public interface IPeekerService
{
    Task<ServerInfo> GetServerOnline(string hostname, int port, CancellationToken cancellationToken);
    Task<string> GetIpFromGoogleDns(string hostname, CancellationToken cancellationToken);
}
