/*
 * Serves one remote client at a time over a TCP control channel and a UDP audio socket. The accept
 * loop makes each new connection the current client, and reports the previous one as gone. Each
 * client gets its own reader task, which turns newline-delimited lines into control messages. The
 * UDP loop passes on only datagrams from the current client's IP, and remembers the sender so
 * SendAudio can reply there. Dispose cancels the shared token so that both loops and the readers
 * stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteRadioHost;

public sealed class NetworkServer : IDisposable
{
    private readonly TcpListener _tcpListener;
    private readonly UdpClient _udpServer;
    private readonly int _tcpPort;
    private readonly int _udpPort;

    /// <summary>
    /// The current client's socket, stream and writer are replaced together on each accept, and
    /// SendControl writes through _tcpWriter.
    /// </summary>
    private TcpClient? _tcpClient;
    private NetworkStream? _tcpStream;
    private StreamWriter? _tcpWriter;

    /// <summary>
    /// Set from the latest accepted datagram; until one arrives, SendAudio drops every packet.
    /// </summary>
    private IPEndPoint? _remoteAudioEndpoint;
    private readonly CancellationTokenSource _cts = new();

    public event Action<ControlMessage>? OnControlMessage;
    public event Action<byte[], int>? OnAudioReceived;
    public event Action<bool>? OnClientConnected;

    public bool HasClient => _tcpClient?.Connected == true;

    public NetworkServer(int tcpPort = 7300, int udpPort = 7301)
    {
        _tcpPort = tcpPort;
        _udpPort = udpPort;
        _tcpListener = new TcpListener(IPAddress.Any, tcpPort);
        // The UDP port is bound here in the constructor, while the TCP listener only starts
        // listening in Start.
        _udpServer = new UdpClient(udpPort);
    }

    public void Start()
    {
        _tcpListener.Start();
        Console.WriteLine($"[Net] TCP control listening on port {_tcpPort}");
        Console.WriteLine($"[Net] UDP audio listening on port {_udpPort}");

        _ = Task.Run(() => AcceptTcpClients(_cts.Token));
        _ = Task.Run(() => ReceiveUdpAudio(_cts.Token));
    }

    private async Task AcceptTcpClients(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await _tcpListener.AcceptTcpClientAsync(ct);
                var remoteEp = client.Client.RemoteEndPoint as IPEndPoint;
                Console.WriteLine($"[Net] Client connected: {remoteEp}");

                // Single-client policy: HamPal is one user, one host. A new TCP connection
                // means a new HamPal — usually a restart, but also happens if the user
                // backgrounds and foregrounds the app. Either way, the user wants THIS
                // connection. Drop any existing client before wiring the new one up.
                if (_tcpClient?.Connected == true)
                {
                    Console.WriteLine($"[Net] Dropping previous client — new client connected from {remoteEp}");
                    try
                    {
                        // Best-effort: tell the previous client they've been replaced
                        // before we close. If they're already gone this throws and we
                        // just carry on with the disconnect.
                        _tcpWriter?.WriteLine("{\"type\":\"error\",\"message\":\"Another client connected. You have been disconnected.\"}");
                    }
                    catch { }
                }
                // Checked before DisconnectClient nulls _tcpClient; a client that is already
                // disconnected but not yet cleared still counts as replaced.
                var replacing = _tcpClient != null;
                DisconnectClient();
                if (replacing)
                {
                    // Reported here, before the new client, so its end can't undo what the new one starts.
                    // A radio that no longer answers must not keep the new client out.
                    try { OnClientConnected?.Invoke(false); }
                    catch { }
                }

                _tcpClient = client;
                // NoDelay sends short control lines at once instead of holding them back to batch
                // with later writes.
                client.NoDelay = true;
                _tcpStream = client.GetStream();
                // A UTF-8 encoding without BOM keeps stray bytes off the first line, and AutoFlush
                // puts each WriteLine on the wire immediately.
                _tcpWriter = new StreamWriter(_tcpStream, new UTF8Encoding(false)) { AutoFlush = true };

                OnClientConnected?.Invoke(true);

                // The reader keeps its own client reference, so its finally block can tell whether
                // that client is still the current one.
                _ = Task.Run(() => ReadTcpMessages(client, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Console.WriteLine($"[Net] TCP accept error: {ex.Message}");
            }
        }
    }

    private async Task ReadTcpMessages(TcpClient client, CancellationToken ct)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            while (!ct.IsCancellationRequested && client.Connected)
            {
                var line = await reader.ReadLineAsync(ct);
                // ReadLineAsync returns null when the remote side closes the stream, which ends
                // this client's loop.
                if (line == null) break;
                try
                {
                    // A line that fails to parse is logged and skipped, and the connection stays
                    // open.
                    var msg = ControlProtocol.Deserialize(line);
                    if (msg != null)
                        OnControlMessage?.Invoke(msg);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Net] Bad control message: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine($"[Net] Client read error: {ex.Message}");
        }
        finally
        {
            // On shutdown, false is always reported. Otherwise it is reported only if _tcpClient
            // still holds this client, and the CompareExchange clears it atomically at the same
            // moment.
            Console.WriteLine("[Net] Client disconnected");
            // A replaced client was reported gone when the new one was accepted.
            if (ct.IsCancellationRequested || Interlocked.CompareExchange(ref _tcpClient, null, client) == client)
                OnClientConnected?.Invoke(false);
        }
    }

    public void SendControl(ControlMessage msg)
    {
        try
        {
            // With no client yet the writer is null and nothing is sent; write failures are logged
            // and not thrown.
            _tcpWriter?.WriteLine(ControlProtocol.Serialize(msg));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Net] Send control error: {ex.Message}");
        }
    }

    private void DisconnectClient()
    {
        _tcpWriter?.Dispose();
        _tcpStream?.Dispose();
        _tcpClient?.Dispose();
        // Only _tcpClient is cleared, and the disposed writer and stream stay in their fields
        // until the next accept replaces them.
        _tcpClient = null;
    }

    private async Task ReceiveUdpAudio(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await _udpServer.ReceiveAsync(ct);
                // Only the IP address is compared, so any source port on the TCP client's machine
                // is accepted. With no client the right-hand side is null, Equals returns false,
                // and the datagram is dropped.
                if (!result.RemoteEndPoint.Address.Equals((_tcpClient?.Client.RemoteEndPoint as IPEndPoint)?.Address))
                    continue;
                _remoteAudioEndpoint = result.RemoteEndPoint;
                // Each accepted datagram is handed on whole, with its full length.
                OnAudioReceived?.Invoke(result.Buffer, result.Buffer.Length);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { /* no data yet, keep going */ }
            catch (Exception ex)
            {
                Console.WriteLine($"[Net] UDP recv error: {ex.Message}");
            }
        }
    }

    public void SendAudio(byte[] packet)
    {
        if (_remoteAudioEndpoint != null)
        {
            try
            {
                // Send errors are swallowed, so a single lost audio packet does not stop the
                // stream.
                _udpServer.Send(packet, packet.Length, _remoteAudioEndpoint);
            }
            catch { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loops leave through OperationCanceledException. It also makes
        // the readers' finally report false even though DisconnectClient has already cleared
        // _tcpClient.
        _cts.Cancel();
        DisconnectClient();
        _tcpListener.Stop();
        _udpServer.Dispose();
        _cts.Dispose();
    }
}
