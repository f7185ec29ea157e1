// Stand-in for the platform's services (Service Bus topics, subscriptions, $cbs and $management over AMQP 1.0),
// written for tests and tries on this machine.
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Azure.Amqp;
using Microsoft.Azure.Amqp.Encoding;
using Microsoft.Azure.Amqp.Framing;
using Microsoft.Azure.Amqp.Sasl;
using Microsoft.Azure.Amqp.Transport;

namespace PlatformStandIn;

sealed class Msg
{
    public string Topic, Subscription, Encoding, State = "waiting", DeadLetterReason;
    public long Seq; public byte[] Body; public int Deliveries; public Guid Lock;
    public DateTime LockedUntil, Enqueued; public AmqpLink Link;
    public string Key => (Topic + "/" + Subscription).ToLowerInvariant();
}

/// <summary>Holds messages of topic subscriptions and serves them to AMQP receive links.</summary>
sealed class Bus : IRuntimeProvider
{
    /// <summary>
    /// The lock duration is fixed at 60 seconds for every subscription; in Service Bus it is set
    /// per subscription, with one minute as the default.
    /// </summary>
    static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(60);
    readonly object sync = new();
    readonly List<Msg> messages = new();
    readonly Dictionary<SendingAmqpLink, (string Key, int Generation)> receivers = new();
    readonly List<SendingAmqpLink> replyLinks = new();
    readonly Dictionary<AmqpConnection, Dictionary<string, int>> claims = new();
    readonly SemaphoreSlim signal = new(0);
    readonly TimeSpan sasLifetime;
    byte[] key = RandomNumberGenerator.GetBytes(32);
    int generation;
    long lastSeq;
    AmqpSettings settings;

    public Bus(TimeSpan sasLifetime) { this.sasLifetime = sasLifetime; }

    public void Start(X509Certificate2 cert, int amqpPort, int webSocketPort)
    {
        settings = new AmqpSettings { RuntimeProvider = this, AllowAnonymousConnection = true };
        var sasl = new SaslTransportProvider();
        sasl.Versions.Add(new AmqpVersion(1, 0, 0));
        sasl.AddHandler(new SaslAnonymousHandler("MSSBCBS"));
        sasl.AddHandler(new SaslAnonymousHandler());
        settings.TransportProviders.Add(sasl);
        var amqp = new AmqpTransportProvider();
        amqp.Versions.Add(new AmqpVersion(1, 0, 0));
        settings.TransportProviders.Add(amqp);
        var listener = new AmqpTransportListener(new TransportListener[]
        {
            new TlsListener(amqpPort, false, cert), new TlsListener(webSocketPort, true, cert)
        }, settings);
        listener.Listen(OnAcceptTransport);
        Task.Run(async () => { while (true) { await signal.WaitAsync(500); try { Pump(); } catch (Exception e) { Log.Write("pump: " + e); } } });
    }

    // ---- SAS tokens ----

    public string IssueSas(string topic)
    {
        string sr = Uri.EscapeDataString("sb://127.0.0.1/" + topic);
        string se = DateTimeOffset.UtcNow.Add(sasLifetime).ToUnixTimeSeconds().ToString();
        return $"SharedAccessSignature sr={sr}&sig={Uri.EscapeDataString(Sign(key, sr, se))}&se={se}&skn=standin";
    }

    static string Sign(byte[] k, string sr, string se) => Convert.ToBase64String(HMACSHA256.HashData(k, Encoding.UTF8.GetBytes(sr + "\n" + se)));

    static string Bare(string uri) // host/path, no scheme, lower case, no trailing slash
    {
        int i = uri.IndexOf("://", StringComparison.Ordinal);
        return (i >= 0 ? uri.Substring(i + 3) : uri).TrimEnd('/').ToLowerInvariant();
    }

    bool SasValid(string token, string audience, out string why)
    {
        var f = new Dictionary<string, string>();
        if (token == null || !token.StartsWith("SharedAccessSignature ")) { why = "not a shared access signature"; return false; }
        foreach (var part in token.Substring(22).Split('&'))
        {
            int eq = part.IndexOf('=');
            if (eq > 0) f[part.Substring(0, eq)] = part.Substring(eq + 1);
        }
        if (!f.TryGetValue("sr", out var sr) || !f.TryGetValue("se", out var se) || !f.TryGetValue("sig", out var sig)) { why = "missing sr, se or sig"; return false; }
        if (Sign(key, sr, se) != Uri.UnescapeDataString(sig)) { why = "signature not valid (unknown or revoked)"; return false; }
        if (!long.TryParse(se, out long expiry) || expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { why = "token expired"; return false; }
        if (!Bare(audience ?? "").StartsWith(Bare(Uri.UnescapeDataString(sr)))) { why = $"token for {Uri.UnescapeDataString(sr)} does not cover {audience}"; return false; }
        why = null;
        return true;
    }

    /// <summary>Makes every SAS token issued so far invalid and closes the receive links they authorized.</summary>
    public void Revoke()
    {
        List<SendingAmqpLink> toClose;
        lock (sync)
        {
            key = RandomNumberGenerator.GetBytes(32);
            generation++;
            toClose = receivers.Keys.ToList();
        }
        Log.Write($"revoked all SAS tokens, closing {toClose.Count} receive link(s)");
        foreach (var link in toClose)
            Task.Run(() => link.SafeClose(new AmqpException(AmqpErrorCode.UnauthorizedAccess, "The SAS token was revoked.")));
    }

    // ---- messages ----

    public long Put(string topic, string subscription, byte[] body, string encoding)
    {
        long seq;
        lock (sync)
        {
            seq = ++lastSeq;
            // A message is placed straight onto one named subscription here; in Service Bus a
            // message is sent to the topic and copied to each subscription whose rules match it.
            messages.Add(new Msg { Topic = topic, Subscription = subscription, Body = body, Encoding = encoding, Seq = seq, Enqueued = DateTime.UtcNow });
        }
        Log.Write($"put message {seq} to {topic}/{subscription} ({body.Length} bytes{(encoding != null ? ", " + encoding : "")})");
        signal.Release();
        return seq;
    }

    public object[] List()
    {
        lock (sync)
        {
            ExpireLocks();
            return messages.Select(m => (object)new
            {
                topic = m.Topic, subscription = m.Subscription, sequenceNumber = m.Seq, state = m.State,
                deliveryCount = m.Deliveries, deadLetterReason = m.DeadLetterReason
            }).ToArray();
        }
    }

    void ExpireLocks()
    {
        foreach (var m in messages)
            if (m.State == "locked" && m.LockedUntil < DateTime.UtcNow) { Unlock(m); Log.Write($"lock of message {m.Seq} expired"); }
    }

    static void Unlock(Msg m) { m.State = "waiting"; m.Lock = Guid.Empty; m.Link = null; }

    void Pump()
    {
        var sends = new List<(SendingAmqpLink Link, AmqpMessage Message, Guid Tag, long Seq)>();
        lock (sync)
        {
            ExpireLocks();
            foreach (var (link, r) in receivers)
            {
                int credit = (int)link.LinkCredit;
                if (r.Generation != generation || link.State != AmqpObjectState.Opened) continue;
                foreach (var m in messages)
                {
                    if (credit <= 0) break;
                    if (m.State != "waiting" || m.Key != r.Key) continue;
                    credit--;
                    m.State = "locked";
                    m.Lock = Guid.NewGuid();
                    m.LockedUntil = DateTime.UtcNow + LockDuration;
                    m.Link = link;
                    // Deliveries only grows here and no limit is checked, so an abandoned or
                    // expired message is delivered again without end; Service Bus moves a message
                    // to the dead-letter subqueue once its delivery count passes the
                    // subscription's maximum.
                    sends.Add((link, ToAmqp(m, m.Deliveries++), m.Lock, m.Seq));
                }
            }
        }
        foreach (var s in sends)
        {
            try
            {
                s.Link.SendMessageNoWait(s.Message, new ArraySegment<byte>(s.Tag.ToByteArray()), new ArraySegment<byte>());
                Log.Write($"delivered message {s.Seq} (lock {s.Tag})");
            }
            catch (Exception e) { Log.Write($"delivering message {s.Seq} failed: {e.Message}"); }
        }
    }

    static AmqpMessage ToAmqp(Msg m, int priorDeliveries)
    {
        var a = AmqpMessage.Create(new Data { Value = new ArraySegment<byte>(m.Body) });
        a.Header.DeliveryCount = (uint)priorDeliveries;
        a.Properties.MessageId = m.Seq.ToString();
        a.MessageAnnotations.Map["x-opt-sequence-number"] = m.Seq;
        a.MessageAnnotations.Map["x-opt-enqueued-time"] = m.Enqueued;
        a.MessageAnnotations.Map["x-opt-locked-until"] = m.LockedUntil;
        if (m.Encoding != null) a.ApplicationProperties.Map["X-Content-Encoding"] = m.Encoding;
        return a;
    }

    // Settles a locked message; null when the lock is not held (lost or unknown).
    string Settle(Guid lockToken, string status, string reason)
    {
        lock (sync)
        {
            var m = messages.FirstOrDefault(x => x.State == "locked" && x.Lock == lockToken);
            if (m == null) return null;
            if (status == "completed") m.State = "completed";
            else if (status == "dead-lettered") { m.State = "dead-lettered"; m.DeadLetterReason = reason; }
            else Unlock(m);
            Log.Write($"message {m.Seq} {status}{(reason != null ? " (" + reason + ")" : "")}");
        }
        signal.Release();
        return status;
    }

    void OnDisposition(SendingAmqpLink link, Delivery delivery)
    {
        var tag = new Guid(delivery.DeliveryTag.ToArray());
        Outcome reply;
        string result;
        switch (delivery.State)
        {
            case Accepted _: result = Settle(tag, "completed", null); reply = new Accepted(); break;
            case Rejected r:
                object reason = null;
                r.Error?.Info?.TryGetValue("DeadLetterReason", out reason);
                result = Settle(tag, "dead-lettered", (reason as string) ?? r.Error?.Description ?? r.Error?.Condition.Value);
                reply = new Rejected();
                break;
            case Modified _: result = Settle(tag, "abandoned", null); reply = new Modified(); break;
            default: result = Settle(tag, "released", null); reply = new Released(); break;
        }
        if (result == null)
            reply = new Rejected { Error = new Error { Condition = "com.microsoft:message-lock-lost", Description = "The lock on the message is lost or unknown." } };
        if (!delivery.Settled) link.DisposeDelivery(delivery, true, reply);
    }

    // ---- $cbs and $management requests ----

    void OnRequest(ReceivingAmqpLink link, AmqpMessage request, string node)
    {
        link.AcceptMessage(request, false);
        var props = request.ApplicationProperties?.Map;
        string operation = props?["operation"] as string;
        var reply = AmqpMessage.Create(new AmqpValue { Value = new AmqpMap() });
        var connection = link.Session.Connection;
        if (node == "$cbs")
        {
            string audience = props?["name"] as string;
            // The token type property is not read, and only a SAS string is checked; the Service
            // Bus $cbs node also accepts JWT tokens.
            bool ok = operation == "put-token" && SasValid(request.ValueBody?.Value as string, audience, out string why);
            if (ok) lock (sync) { if (!claims.TryGetValue(connection, out var c)) claims[connection] = c = new Dictionary<string, int>(); c[Bare(audience)] = generation; }
            else why = operation != "put-token" ? "unsupported operation " + operation : null;
            Log.Write($"$cbs {operation} for {audience}: {(ok ? "accepted" : "refused")}");
            reply.ApplicationProperties.Map["status-code"] = ok ? 202 : 401;
            reply.ApplicationProperties.Map["status-description"] = ok ? "Accepted" : "Unauthorized";
        }
        else
        {
            var body = request.ValueBody?.Value as AmqpMap;
            var tokens = new List<Guid>();
            if (body?[new MapKey("lock-tokens")] is IEnumerable list) foreach (var t in list) tokens.Add((Guid)t);
            int code = 200;
            string description = "OK";
            // Only renew-lock is served here; other $management operations that Service Bus
            // offers, such as peek, receive by sequence number or schedule, get 501.
            if (operation == "com.microsoft:renew-lock")
            {
                var expirations = new List<DateTime>();
                lock (sync)
                    foreach (var t in tokens)
                    {
                        var m = messages.FirstOrDefault(x => x.State == "locked" && x.Lock == t);
                        if (m == null) { code = 410; description = "The lock on the message is lost."; break; }
                        m.LockedUntil = DateTime.UtcNow + LockDuration;
                        expirations.Add(m.LockedUntil);
                    }
                ((AmqpMap)reply.ValueBody.Value)[new MapKey("expirations")] = expirations.ToArray();
            }
            else { code = 501; description = $"The stand-in does not implement {operation}."; }
            Log.Write($"$management {operation}: {code}");
            reply.ApplicationProperties.Map["statusCode"] = code;
            reply.ApplicationProperties.Map["statusDescription"] = description;
            if (code == 410) reply.ApplicationProperties.Map["errorCondition"] = new AmqpSymbol("com.microsoft:message-lock-lost");
        }
        reply.Properties.CorrelationId = request.Properties.MessageId;
        string replyTo = request.Properties.ReplyTo?.ToString();
        SendingAmqpLink replyLink;
        lock (sync) replyLink = replyLinks.FirstOrDefault(l => l.Session.Connection == connection && (l.Settings.Target as Target)?.Address?.ToString() == replyTo);
        if (replyLink == null) { Log.Write($"no reply link for {replyTo}"); return; }
        replyLink.SendMessageNoWait(reply, new ArraySegment<byte>(Guid.NewGuid().ToByteArray()), new ArraySegment<byte>());
    }

    // ---- AMQP runtime ----

    void OnAcceptTransport(TransportListener listener, TransportAsyncCallbackArgs args)
    {
        var connection = new AmqpConnection(args.Transport, (ProtocolHeader)args.UserToken, false, settings,
            new AmqpConnectionSettings { ContainerId = "platform-stand-in", MaxFrameSize = 64 * 1024, IdleTimeOut = 120000 });
        connection.Closed += (s, e) => { lock (sync) claims.Remove(connection); };
        connection.OpenAsync(TimeSpan.FromSeconds(60)).ContinueWith(t =>
        {
            if (t.IsFaulted) { Log.Write("AMQP open failed: " + t.Exception.InnerException?.Message); connection.SafeClose(); }
            else Log.Write($"AMQP connection from {args.Transport.RemoteEndPoint}");
        });
    }

    public AmqpConnection CreateConnection(TransportBase transport, ProtocolHeader protocolHeader, bool isInitiator, AmqpSettings amqpSettings, AmqpConnectionSettings connectionSettings)
        => new AmqpConnection(transport, protocolHeader, isInitiator, amqpSettings, connectionSettings);

    public AmqpSession CreateSession(AmqpConnection connection, AmqpSessionSettings sessionSettings)
        => new AmqpSession(connection, sessionSettings, this);

    public AmqpLink CreateLink(AmqpSession session, AmqpLinkSettings linkSettings)
    {
        if (linkSettings.Role.Value) { linkSettings.MaxMessageSize = 64 * 1024 * 1024; return new ReceivingAmqpLink(session, linkSettings); }
        return new SendingAmqpLink(session, linkSettings);
    }

    public IAsyncResult BeginOpenLink(AmqpLink link, TimeSpan timeout, AsyncCallback callback, object state)
    {
        string address = (link.IsReceiver ? (link.Settings.Target as Target)?.Address : (link.Settings.Source as Source)?.Address)?.ToString() ?? "";
        Log.Write($"attach {(link.IsReceiver ? "sender" : "receiver")} link to {address}");
        if (address == "$cbs" || address.EndsWith("$management"))
        {
            if (link is ReceivingAmqpLink rl)
            {
                rl.RegisterMessageListener(m => Task.Run(() =>
                {
                    try { OnRequest(rl, m, address == "$cbs" ? "$cbs" : "$management"); }
                    catch (Exception e) { Log.Write($"{address} request failed: {e}"); }
                }));
            }
            else
            {
                var sl = (SendingAmqpLink)link;
                lock (sync) replyLinks.Add(sl);
                sl.Closed += (s, e) => { lock (sync) replyLinks.Remove(sl); };
            }
        }
        else
        {
            var parts = address.Split('/');
            // Only receive links on a subscription are served; sender links to a topic, queues and
            // the dead-letter subqueue path all fail with not-found, while Service Bus accepts
            // them.
            if (link.IsReceiver || parts.Length != 3 || !parts[1].Equals("subscriptions", StringComparison.OrdinalIgnoreCase))
                throw new AmqpException(AmqpErrorCode.NotFound, $"The stand-in only serves receive links on TOPIC/Subscriptions/SUBSCRIPTION, not '{address}'.");
            string entity = ("127.0.0.1/" + parts[0]).ToLowerInvariant();
            var sl = (SendingAmqpLink)link;
            lock (sync)
            {
                // Authorization is checked only at attach, and afterwards only through the
                // generation compared in Pump, so a link stays open after its token's expiry time
                // passes; Service Bus closes a link whose token expires without being renewed.
                bool authorized = claims.TryGetValue(link.Session.Connection, out var c)
                    && c.Any(kv => kv.Value == generation && (kv.Key == entity || kv.Key.StartsWith(entity + "/")));
                if (!authorized) throw new AmqpException(AmqpErrorCode.UnauthorizedAccess, $"No valid token authorizes '{address}'.");
                receivers[sl] = ((parts[0] + "/" + parts[2]).ToLowerInvariant(), generation);
            }
            sl.RegisterCreditListener((credit, drain, txn) => signal.Release());
            sl.RegisterDispositionListener(d => Task.Run(() =>
            {
                try { OnDisposition(sl, d); } catch (Exception e) { Log.Write("disposition failed: " + e); }
            }));
            sl.Closed += (s, e) =>
            {
                lock (sync)
                {
                    receivers.Remove(sl);
                    foreach (var m in messages) if (m.State == "locked" && m.Link == sl) Unlock(m);
                }
                Log.Write($"receive link on {address} closed");
                signal.Release();
            };
        }
        var done = new TaskCompletionSource<bool>(state);
        done.SetResult(true);
        callback?.Invoke(done.Task);
        return done.Task;
    }

    public void EndOpenLink(IAsyncResult result) { }
}
