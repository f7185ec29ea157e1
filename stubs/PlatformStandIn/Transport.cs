// Stand-in for the platform's services (Service Bus transport: TLS on 5671, TLS websocket on 443),
// written for tests and tries on this machine.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Azure.Amqp;
using Microsoft.Azure.Amqp.Transport;

namespace PlatformStandIn;

/// <summary>Accepts TCP on a port, does TLS (and a websocket upgrade if asked), hands on a transport.</summary>
sealed class TlsListener : TransportListener
{
    readonly int port;
    readonly bool webSocket;
    readonly X509Certificate2 cert;
    TcpListener tcp;

    public TlsListener(int port, bool webSocket, X509Certificate2 cert) : base("tls-listener")
    {
        this.port = port;
        this.webSocket = webSocket;
        this.cert = cert;
    }

    protected override void OnListen()
    {
        // Binding to loopback means only clients on this machine can connect, unlike the
        // platform's public endpoints.
        tcp = new TcpListener(IPAddress.Loopback, port);
        tcp.Start();
        _ = Task.Run(AcceptLoop);
    }

    protected override bool CloseInternal() { tcp?.Stop(); return true; }
    protected override void AbortInternal() { tcp?.Stop(); }

    async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await tcp.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(client));
        }
    }

    async Task Handle(TcpClient client)
    {
        string remote = $"{client.Client.RemoteEndPoint} via port {port}";
        try
        {
            client.NoDelay = true;
            var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = cert });
            Func<byte[], int, int, Task<int>> read;
            Func<byte[], int, int, Task> write;
            if (webSocket)
            {
                WebSocket ws = await Upgrade(ssl);
                read = async (b, o, n) =>
                {
                    while (true)
                    {
                        var r = await ws.ReceiveAsync(new ArraySegment<byte>(b, o, n), CancellationToken.None);
                        if (r.MessageType == WebSocketMessageType.Close) return 0;
                        if (r.Count > 0) return r.Count;
                    }
                };
                write = (b, o, n) => ws.SendAsync(new ArraySegment<byte>(b, o, n), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            else
            {
                read = (b, o, n) => ssl.ReadAsync(b, o, n);
                write = (b, o, n) => ssl.WriteAsync(b, o, n);
            }
            var args = new TransportAsyncCallbackArgs();
            args.Transport = new PipeTransport(read, write, client.Dispose, remote);
            args.CompletedSynchronously = false;
            OnTransportAccepted(args);
        }
        catch (Exception e)
        {
            Log.Write($"connection from {remote} on {port} failed: {e.Message}");
            client.Dispose();
        }
    }

    static async Task<WebSocket> Upgrade(SslStream ssl)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            if (await ssl.ReadAsync(one, 0, 1) == 0 || head.Length > 16384) throw new Exception("bad websocket request");
            head.Append((char)one[0]);
        }
        string key = null;
        foreach (var line in head.ToString().Split("\r\n"))
            if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)) key = line.Substring(18).Trim();
        // Only the Sec-WebSocket-Key header and the path are checked here; Upgrade, Connection and
        // Sec-WebSocket-Version are never read, whereas an RFC 6455 server requires them.
        if (key == null || !head.ToString().Contains("/$servicebus/websocket")) throw new Exception("not a $servicebus/websocket request");
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: amqp\r\n\r\n"));
        return WebSocket.CreateFromStream(ssl, new WebSocketCreationOptions { IsServer = true, SubProtocol = "amqp", KeepAliveInterval = TimeSpan.Zero });
    }
}

/// <summary>
/// AMQP transport over read/write functions. Once the AMQP header is written it sends an empty frame every
/// 100 ms: Mono's TLS holds the client's writes while the client waits to read. Starting at the header (not the
/// open) matters: the client's open can be held while it waits for ours, and we only send ours after reading its.
/// </summary>
sealed class PipeTransport : TransportBase
{
    static readonly byte[] EmptyFrame = { 0, 0, 0, 8, 2, 0, 0, 0 };
    readonly Func<byte[], int, int, Task<int>> read;
    readonly Func<byte[], int, int, Task> write;
    readonly Action close;
    readonly string remote;
    readonly SemaphoreSlim writeLock = new(1);
    readonly Timer timer;
    int phase; // 0: before AMQP header (SASL), 1: header written (heartbeats on), 2: open written

    public PipeTransport(Func<byte[], int, int, Task<int>> read, Func<byte[], int, int, Task> write, Action close, string remote)
        : base("pipe")
    {
        this.read = read;
        this.write = write;
        this.close = close;
        this.remote = remote;
        timer = new Timer(_ => Beat(), null, 100, 100);
    }

    public override string LocalEndPoint => "127.0.0.1";
    public override string RemoteEndPoint => remote;
    public override bool IsSecure => true;
    public override void SetMonitor(ITransportMonitor usageMeter) { }

    public override bool ReadAsync(TransportAsyncCallbackArgs args)
    {
        Task.Run(async () =>
        {
            try { args.BytesTransfered = await read(args.Buffer, args.Offset, args.Count); }
            catch (Exception e) { args.Exception = e; }
            args.CompletedCallback(args);
        });
        return true;
    }

    public override bool WriteAsync(TransportAsyncCallbackArgs args)
    {
        byte[] data;
        if (args.ByteBufferList != null)
        {
            int total = 0;
            foreach (var b in args.ByteBufferList) total += b.Length;
            data = new byte[total];
            int at = 0;
            foreach (var b in args.ByteBufferList) { Buffer.BlockCopy(b.Buffer, b.Offset, data, at, b.Length); at += b.Length; }
        }
        else if (args.Buffer != null)
        {
            data = new byte[args.Count];
            Buffer.BlockCopy(args.Buffer, args.Offset, data, 0, args.Count);
        }
        else
        {
            var b = args.ByteBuffer;
            data = new byte[b.Length];
            Buffer.BlockCopy(b.Buffer, b.Offset, data, 0, b.Length);
        }
        Task.Run(async () =>
        {
            await writeLock.WaitAsync();
            try
            {
                await write(data, 0, data.Length);
                args.BytesTransfered = data.Length;
                if (phase == 1) phase = 2;
                else if (phase == 0 && data.Length >= 5 && data[0] == 'A' && data[1] == 'M' && data[2] == 'Q' && data[3] == 'P' && data[4] == 0) phase = 1;
            }
            catch (Exception e) { args.Exception = e; }
            finally { writeLock.Release(); }
            args.CompletedCallback(args);
        });
        return true;
    }

    void Beat()
    {
        if (phase == 0 || !writeLock.Wait(0)) return;
        try { write(EmptyFrame, 0, EmptyFrame.Length).Wait(); }
        catch (Exception) { timer.Dispose(); }
        finally { writeLock.Release(); }
    }

    protected override bool OpenInternal() => true;
    protected override bool CloseInternal() { AbortInternal(); return true; }
    protected override void AbortInternal()
    {
        timer.Dispose();
        try { close(); } catch (Exception) { }
    }
}
