/*
 * Resolves a hostname to an IPv4 string and asks a game server over UDP for its player count and
 * password flag. GetIpFromGoogleDns tries Google's DNS-over-HTTPS JSON API and falls back to the
 * system resolver. Its result suits GetServerOnline, which needs an IP literal to build its query.
 * GetServerOnline sends one info packet, awaits one datagram and passes the bytes to
 * ParseServerResponse, which reads fixed offsets.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EVLAREL.ZenneVel.Services.Peeker.Data;
using EVLAREL.ZenneVel.Services.Peeker.Interfaces;

namespace EVLAREL.ZenneVel.Services.Peeker.Implementations
{
    public class PeekerService : IPeekerService
    {
        private HttpClient _httpClient;
        private ILogger<IPeekerService> _logger;

        public PeekerService(
            HttpClient httpClient,
            ILogger<IPeekerService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        private ServerInfo ParseServerResponse(byte[] response)
        {
            // Replies shorter than the 12-byte header yield null instead of a ServerInfo.
            if (response.Length < 12) return null;
            
            // Пропускаем заголовок (SAMP + IP + порт + i + пароль - 12 байт)
            byte[] data = new byte[response.Length - 12];
            Array.Copy(response, 12, data, 0, data.Length);
            
            // Парсинг количества игроков (2 байта, после 12-байтного заголовка)
            int players = data[0] | (data[1] << 8);
            
            return new ServerInfo()
            {
                PlayersCount = players,
                HasPassword = response[11] != 0
            };
        }

        public async Task<string> GetIpFromGoogleDns(string hostname, CancellationToken cancellationToken)
        {
            string url = $"https://dns.google/resolve?name={hostname}&type=A";

            try
            {
                var response = await _httpClient.GetStringAsync(url, cancellationToken);
                using JsonDocument doc = JsonDocument.Parse(response);

                JsonElement root = doc.RootElement;
                JsonElement answer = root.GetProperty("Answer");

                foreach (JsonElement element in answer.EnumerateArray())
                {
                    int type = element.GetProperty("type").GetInt32();
                    if (type == 1) // тип 1 = A запись
                    {
                        // Returns the "data" of the first type-1 entry, a dotted IPv4 string, and
                        // ignores later entries.
                        return element.GetProperty("data").GetString();
                    }
                }
            }
            catch (Exception e) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("Ошибка получения IP от Google DNS");
                // Any failure but the caller's cancel, including a reply with no "Answer" property,
                // falls back to the system resolver with its own 5-second limit and takes the first
                // address.
                using var timeoutCancellationSource = new CancellationTokenSource(5000);
                IPAddress ipAddress = (await Dns.GetHostAddressesAsync(hostname, timeoutCancellationSource.Token))[0];
                
                return ipAddress.ToString();
            }

            // Reached when "Answer" exists but holds no type-1 entry.
            return null;
        }

        public async Task<ServerInfo> GetServerOnline(string hostname, int port, CancellationToken cancellationToken)
        {
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = 10000; // 10 сек таймаут

            // Формат запроса: "SAMP" + IP (4 байта) + PORT (2 байта) + "i"
            var ipBytes = IPAddress.Parse(hostname).GetAddressBytes();
            
            byte[] query = new byte[] { 0x53, 0x41, 0x4D, 0x50, // "SAMP"
                ipBytes[0], ipBytes[1], ipBytes[2], ipBytes[3], // IP сервера
                (byte)(port & 0xFF), (byte)(port >> 8 & 0xFF),  // Порт
                0x69 // 'i' - запрос информации 
            };

            // Connecting fixes the default remote endpoint, so SendAsync needs no address and only
            // datagrams from that server are received.
            udp.Connect(hostname, port);
            await udp.SendAsync(query, query.Length);
            
            // Awaits a single datagram, and the caller's token can abort the wait.
            UdpReceiveResult result = await udp.ReceiveAsync(cancellationToken);
            byte[] resultBytes = result.Buffer;
            
            return ParseServerResponse(resultBytes);
        }
    }
}
