// Stand-in replacement for the syslog client library the SDK's SyslogChannel calls, written from those calls.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Syslog
{
    /// <summary>
    /// Syslog sender over TCP (optionally TLS 1.2) or UDP. Configure with the With* calls, then
    /// Initialize() to connect, Send() each message, Dispose() to close. Defaults: RFC 5424
    /// serializer, no trailer, no size limit, no pacing.
    /// </summary>
    public class Client : IDisposable
    {
        private readonly string _host;
        private readonly int _port;
        private readonly bool _tcp;
        private bool _tls;
        private X509Certificate2Collection _clientCertificates;
        private long _maxBufferSize;
        private ISerializer _serializer = new Rfc5424Serializer();
        private byte[] _trailer = new byte[0];
        private int _iterationMs;
        private int _iterationCount;
        private long _sent;

        private TcpClient _tcpClient;
        private Stream _stream;
        private UdpClient _udpClient;

        private Client(string host, int port, bool tcp)
        {
            _host = host;
            _port = port;
            _tcp = tcp;
        }

        public static Client WithTcpSender(string host, int port) => new Client(host, port, true);
        public static Client WithUdpSender(string host, int port) => new Client(host, port, false);

        /// <summary>TCP only: wrap the connection in TLS 1.2, server certificate checked by the system store.</summary>
        public Client WithTLS12() { if (!_tcp) throw new InvalidOperationException("TLS is only available with the TCP sender."); _tls = true; return this; }

        public Client WithClientCertificateAuthentication(X509Certificate2Collection certificates) { _clientCertificates = certificates; return this; }

        /// <summary>Largest serialized message in bytes (trailer not counted); longer ones are cut. 0 or less: no limit.</summary>
        public Client withMaxBufferSize(long maxBufferSize) { _maxBufferSize = maxBufferSize; return this; }

        public Client WithRFC3164Serializer() { _serializer = new Rfc3164Serializer(); return this; }

        public Client WithRFC5424Serializer() { _serializer = new Rfc5424Serializer(); return this; }

        public Client WithTrailer(byte[] trailer) { _trailer = trailer ?? new byte[0]; return this; }

        public Client WithNoFailSafeIterationsControl() { _iterationMs = 0; _iterationCount = 0; return this; }

        /// <summary>Pacing: after every <paramref name="count"/> messages sent, sleep <paramref name="ms"/> milliseconds.</summary>
        public Client WithIterationConfig(int ms, int count) { _iterationMs = ms; _iterationCount = count; return this; }

        /// <summary>Opens the connection: TCP connect (+ TLS handshake) or a connected UDP socket.</summary>
        public Client Initialize()
        {
            try { Open(); }
            catch { Dispose(); throw; }
            return this;
        }

        private void Open()
        {
            if (_tcp)
            {
                _tcpClient = new TcpClient();
                _tcpClient.Connect(_host, _port);
                Stream stream = _tcpClient.GetStream();
                if (_tls)
                {
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsClient(_host, _clientCertificates ?? new X509Certificate2Collection(),
                        SslProtocols.Tls12, false);
                    stream = ssl;
                }
                _stream = stream;
            }
            else
            {
                _udpClient = new UdpClient();
                _udpClient.Connect(_host, _port);
            }
        }

        /// <summary>Serializes the message, cuts it to the maximum size, appends the trailer and sends it.</summary>
        public void Send(Message message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (_stream == null && _udpClient == null)
                throw new InvalidOperationException("Client is not initialized (call Initialize) or is disposed.");

            var body = _serializer.Serialize(message);
            var length = body.Length;
            if (_maxBufferSize > 0 && length > _maxBufferSize)
            {
                length = (int)_maxBufferSize;
                // Do not leave half a UTF-8 character at the end.
                while (length > 0 && (body[length] & 0xC0) == 0x80) length--;
            }
            var packet = new byte[length + _trailer.Length];
            Buffer.BlockCopy(body, 0, packet, 0, length);
            Buffer.BlockCopy(_trailer, 0, packet, length, _trailer.Length);

            if (_tcp)
            {
                _stream.Write(packet, 0, packet.Length);
                _stream.Flush();
            }
            else
            {
                _udpClient.Send(packet, packet.Length);
            }

            _sent++;
            if (_iterationCount > 0 && _iterationMs > 0 && _sent % _iterationCount == 0)
                Thread.Sleep(_iterationMs);
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
            _tcpClient?.Close();
            _tcpClient = null;
            _udpClient?.Close();
            _udpClient = null;
        }
    }
}
