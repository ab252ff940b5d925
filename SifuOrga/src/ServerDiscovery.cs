/*
 * Lets copies of the program find each other on the local network over UDP broadcast.
 * ServerStarten runs a background listener on a fixed port; for each exact search message it
 * replies with this machine's IPv4 address and the API port it was given. ServerSuchenAsync
 * broadcasts the search message and returns the "ip:port" text from the first reply, or null.
 * ServerStarten and ServerStoppen share the static _serverUdp and _serverCts, so stopping acts on
 * whatever the latest start stored there.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SifuOrga;

public static class ServerDiscovery
{
    // UDP-Broadcast-Port für Discovery — fest, muss auf allen PCs gleich sein
    private const int DiscoveryPort = 5101;
    /// <summary>
    /// The listener answers only when the UTF-8 decoded datagram equals this text exactly; every
    /// other datagram is read and dropped.
    /// </summary>
    private const string SuchNachricht  = "SIFUORGA_SUCHE";
    /// <summary>
    /// A reply is this prefix followed by address and port joined by a colon; the client strips
    /// exactly this prefix and returns the rest.
    /// </summary>
    private const string AntwortPrefix  = "SIFUORGA_SERVER:";

    private static UdpClient? _serverUdp;
    private static CancellationTokenSource? _serverCts;

    // ------------------------------------------------------------------
    // Server-Seite: hört auf Discovery-Anfragen und antwortet
    // ------------------------------------------------------------------
    public static void ServerStarten(int apiPort)
    {
        // The token lets ServerStoppen end the loop; a new source is stored on each call.
        _serverCts = new CancellationTokenSource();
        var token  = _serverCts.Token;

        _ = Task.Run(() =>
        {
            try
            {
                _serverUdp = new UdpClient(DiscoveryPort);
                _serverUdp.EnableBroadcast = true;
                // If ServerStoppen already ran before the socket was bound, cancellation is set,
                // so the port is released again right away.
                if (token.IsCancellationRequested)
                {
                    _serverUdp.Close();
                    return;
                }

                while (!token.IsCancellationRequested)
                {
                    var remoteEp = new IPEndPoint(IPAddress.Any, DiscoveryPort);
                    // Receive blocks and does not watch the token; only closing the socket wakes
                    // it. With cancellation requested the catch filter does not match, so that
                    // exception leaves the discarded task.
                    var bytes    = _serverUdp.Receive(ref remoteEp);
                    var msg      = Encoding.UTF8.GetString(bytes);

                    if (msg == SuchNachricht)
                    {
                        // The address is looked up again for each request, so a changed local
                        // address is picked up without restarting.
                        var ip     = EigeneIpErmitteln();
                        var antwort = $"{AntwortPrefix}{ip}:{apiPort}";
                        var antBytes = Encoding.UTF8.GetBytes(antwort);
                        // The reply goes to the endpoint Receive filled in, which is the client's
                        // own sending port rather than the discovery port.
                        _serverUdp.Send(antBytes, antBytes.Length, remoteEp);
                    }
                }
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // Port bereits belegt oder anderer Fehler – still ignorieren
            }
        }, token);
    }

    public static void ServerStoppen()
    {
        // Cancelling before Close means the exception Close causes in the blocked Receive is
        // raised with cancellation already requested.
        _serverCts?.Cancel();
        _serverUdp?.Close();
    }

    // ------------------------------------------------------------------
    // Client-Seite: sucht Server via Broadcast, gibt IP zurück oder null
    // ------------------------------------------------------------------
    public static async Task<string?> ServerSuchenAsync(int timeoutSekunden = 5)
    {
        try
        {
            using var udp = new UdpClient();
            udp.EnableBroadcast = true;
            // ReceiveTimeout applies only to synchronous receives; the ReceiveAsync below is
            // bounded by the cancellation token instead.
            udp.Client.ReceiveTimeout = timeoutSekunden * 1000;

            var suchBytes = Encoding.UTF8.GetBytes(SuchNachricht);
            var broadcast = new IPEndPoint(IPAddress.Broadcast, DiscoveryPort);

            // 3x senden für mehr Zuverlässigkeit
            for (int i = 0; i < 3; i++)
            {
                // Three broadcasts 100 ms apart; a listener may answer each one, but only the
                // first datagram that arrives is read.
                await udp.SendAsync(suchBytes, suchBytes.Length, broadcast);
                await Task.Delay(100);
            }

            // The timer starts after the send loop, so the total wait is about 300 ms plus the
            // timeout, e.g. roughly 5.3 s with the default of 5.
            using var cts = new CancellationTokenSource(timeoutSekunden * 1000);
            try
            {
                // Whatever datagram arrives first is taken; if it lacks the prefix the method
                // returns null without waiting for another.
                var result = await udp.ReceiveAsync(cts.Token);
                var msg    = Encoding.UTF8.GetString(result.Buffer);
                // For example "SIFUORGA_SERVER:<ip>:5100" yields "<ip>:5100".
                if (msg.StartsWith(AntwortPrefix))
                    return msg[AntwortPrefix.Length..]; // IP:Port
            }
            catch (OperationCanceledException) { /* kein Server gefunden */ }
        }
        catch (Exception)
        {
        }

        // Null covers a timeout, a reply without the prefix and any socket error.
        return null;
    }

    // ------------------------------------------------------------------
    // Eigene IP-Adresse im lokalen Netzwerk ermitteln
    // ------------------------------------------------------------------
    private static string EigeneIpErmitteln()
    {
        try
        {
            // Connecting a UDP socket sends no packet; it only makes the operating system pick a
            // route, so LocalEndPoint reports the interface address that route would use.
            using var socket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.IP);
            socket.Connect("8.8.8.8", 65530);
            return (socket.LocalEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
        }
        catch
        {
            try
            {
                // Used when no route exists: the first IPv4 address of the host name that is not
                // loopback, else the loopback text.
                var lokal = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                return lokal?.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }
    }
}
