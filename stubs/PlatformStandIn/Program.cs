// Stand-in for the platform's services (OAuth, access control, WESS, control endpoints over HTTP),
// written for tests and tries on this machine.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace PlatformStandIn;

static class Log
{
    public static void Write(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}");
}

sealed class Token { public string Scope, Subject; public DateTime Expires; }

sealed class DeviceRequest { public string UserCode, Scope, ClientId; public bool Approved; public DateTime Expires; }

static class Program
{
    static readonly object sync = new();
    static readonly Dictionary<string, string> clients = new(), users = new(StringComparer.OrdinalIgnoreCase), wessClients = new();
    static readonly HashSet<string> wessKeys = new();
    static readonly Dictionary<string, Token> accessTokens = new(), refreshTokens = new(), wessTokens = new();
    static readonly Dictionary<string, DeviceRequest> devices = new();
    static int port = 8400, tokenLifetime = 3600;
    static Bus bus;
    static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static int Main(string[] args)
    {
        string cert = Path.Combine(AppContext.BaseDirectory, "certs", "server.pfx");
        int amqpPort = 5671, wsPort = 443, sasLifetime = 86400;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--http-port": port = int.Parse(v); break;
                case "--amqp-port": amqpPort = int.Parse(v); break;
                case "--websocket-port": wsPort = int.Parse(v); break;
                case "--client": Pair(clients, v); break;
                case "--user": Pair(users, v); break;
                case "--wess-client": Pair(wessClients, v); break;
                case "--wess-api-key": wessKeys.Add(v); break;
                case "--cert": cert = v; break;
                case "--token-lifetime": tokenLifetime = int.Parse(v); break;
                case "--sas-lifetime": sasLifetime = int.Parse(v); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        if (clients.Count == 0) Pair(clients, "importer:importer-secret");
        if (users.Count == 0) Pair(users, "user@example.com:password");
        if (wessClients.Count == 0) Pair(wessClients, "wess-access-id:wess-password");
        if (wessKeys.Count == 0) wessKeys.Add("wess-api-key");
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); !File.Exists(cert) && dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "certs", "server.pfx"))) cert = Path.Combine(dir.FullName, "certs", "server.pfx");
        if (!File.Exists(cert)) { Console.Error.WriteLine($"certificate {cert} not found: run stubs/PlatformStandIn/make-cert.sh"); return 2; }
        bus = new Bus(TimeSpan.FromSeconds(sasLifetime));
        bus.Start(X509CertificateLoader.LoadPkcs12FromFile(cert, ""), amqpPort, wsPort);
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Log.Write($"stand-in listening: http://127.0.0.1:{port}/, amqps 127.0.0.1:{amqpPort}, wss 127.0.0.1:{wsPort}");
        while (true)
        {
            var context = http.GetContext();
            Task.Run(() => Serve(context));
        }
    }

    static void Pair(Dictionary<string, string> into, string value)
    {
        int colon = value.IndexOf(':');
        into[value.Substring(0, colon)] = value.Substring(colon + 1);
    }

    static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    static void Serve(HttpListenerContext c)
    {
        int status;
        object answer;
        try
        {
            (status, answer) = Route(c.Request);
        }
        catch (Exception e)
        {
            Log.Write("http error: " + e);
            (status, answer) = (500, new { error = "server_error", error_description = e.Message });
        }
        Log.Write($"{c.Request.HttpMethod} {c.Request.Url.AbsolutePath} -> {status}");
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, JsonOptions));
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
        c.Response.Close();
    }

    static (int, object) Error(int status, string error, string description = null) => (status, new { error, error_description = description });

    static (int, object) Route(HttpListenerRequest r)
    {
        string[] p = r.Url.AbsolutePath.Trim('/').Split('/');
        string path = string.Join("/", p);
        byte[] body;
        using (var ms = new MemoryStream()) { r.InputStream.CopyTo(ms); body = ms.ToArray(); }
        var form = r.HttpMethod == "POST" && (r.ContentType ?? "").StartsWith("application/x-www-form-urlencoded") ? Form(Encoding.UTF8.GetString(body)) : new Dictionary<string, string>();
        if (r.HttpMethod == "POST" && path == "oauth/token") return OAuthToken(r, form);
        if (r.HttpMethod == "POST" && path == "oauth/device_authorization")
        {
            form.TryGetValue("client_id", out var clientId);
            if (clientId == null || !clients.ContainsKey(clientId)) return Error(401, "invalid_client");
            string deviceCode = NewSecret(), userCode = RandomNumberGenerator.GetInt32(10000000).ToString("D8");
            lock (sync) devices[deviceCode] = new DeviceRequest { UserCode = userCode, Scope = form.GetValueOrDefault("scope"), ClientId = clientId, Expires = DateTime.UtcNow.AddMinutes(15) };
            return (200, new { device_code = deviceCode, user_code = userCode, verification_uri = $"http://127.0.0.1:{port}/oauth/device/approve", interval = 1, expires_in = 900 });
        }
        // Any request carrying a live user code approves it at once, with no sign-in, and the
        // answer is JSON; an OAuth device flow server shows the user a page at the verification
        // URI where they sign in and confirm.
        if (path == "oauth/device/approve")
        {
            string userCode = r.QueryString["user_code"] ?? form.GetValueOrDefault("user_code");
            lock (sync)
            {
                var d = devices.Values.FirstOrDefault(x => x.UserCode == userCode && x.Expires > DateTime.UtcNow);
                if (d == null) return Error(404, "invalid_request", "unknown or expired user code");
                d.Approved = true;
            }
            return (200, new { approved = userCode });
        }
        if (r.HttpMethod == "GET" && path == "pac/servicebus")
        {
            var t = Bearer(r, accessTokens);
            if (t == null) return Error(401, "invalid_token");
            string customer = Customer(t.Scope);
            if (customer == null) return Error(403, "insufficient_scope");
            string topic = "siemfeeder-" + customer, subscription = "importer";
            return (200, new
            {
                Verb = "GET", Url = "sb://127.0.0.1/",
                Headers = new[]
                {
                    new { Key = "x-panda-topic", Value = $"https://127.0.0.1/{topic}" },
                    new { Key = "x-panda-subcription", Value = $"https://127.0.0.1/{topic}/subscriptions/{subscription}/" },
                    new { Key = "Authorization", Value = bus.IssueSas(topic) }
                }
            });
        }
        if (p.Length == 3 && p[0] == "wess" && p[2] == "token" && r.HttpMethod == "POST")
        {
            string auth = r.Headers["Authorization"] ?? "";
            string id = Basic(auth.Contains(' ') ? auth.Substring(auth.IndexOf(' ') + 1) : "", out string secret);
            if (id == null || !wessClients.TryGetValue(id, out var s) || s != secret) return Error(401, "invalid_client");
            if (form.GetValueOrDefault("grant_type") != "client_credentials") return Error(400, "unsupported_grant_type");
            string token = NewSecret();
            lock (sync) wessTokens[token] = new Token { Subject = id, Expires = DateTime.UtcNow.AddSeconds(tokenLifetime) };
            return (200, new { access_token = token, token_type = "bearer", expires_in = tokenLifetime });
        }
        if (p.Length == 5 && p[0] == "wess" && p[2] == "accounts" && p[4] == "pac" && r.HttpMethod == "GET")
        {
            if (Bearer(r, wessTokens) == null || !wessKeys.Contains(r.Headers["X-Api-Key"] ?? "")) return Error(401, "unauthorized");
            string topic = "wess-" + p[3];
            return (200, new { Endpoint = "sb://127.0.0.1/", TopicName = topic, SubscriptionName = "importer", SharedAccessSignature = bus.IssueSas(topic) });
        }
        if (p.Length == 6 && p[0] == "control" && p[1] == "topics" && p[3] == "subscriptions" && p[5] == "messages" && r.HttpMethod == "POST")
            return (200, new { sequenceNumber = bus.Put(p[2], p[4], body, r.Headers["X-Content-Encoding"]) });
        if (path == "control/messages" && r.HttpMethod == "GET") return (200, bus.List());
        if (path == "control/revoke" && r.HttpMethod == "POST") { bus.Revoke(); return (200, new { revoked = true }); }
        return Error(404, "not_found", r.HttpMethod + " " + path);
    }

    static (int, object) OAuthToken(HttpListenerRequest r, Dictionary<string, string> form)
    {
        string clientId = Basic(r.Headers["Authorization"]?.StartsWith("Basic ") == true ? r.Headers["Authorization"].Substring(6) : "", out string secret);
        string grant = form.GetValueOrDefault("grant_type");
        bool publicClient = clientId == null && grant == "urn:ietf:params:oauth:grant-type:device_code" && clients.ContainsKey(form.GetValueOrDefault("client_id") ?? "");
        if (clientId == null) { clientId = form.GetValueOrDefault("client_id"); secret = form.GetValueOrDefault("client_secret"); }
        if (!publicClient && (clientId == null || !clients.TryGetValue(clientId, out var known) || known != secret)) return Error(401, "invalid_client");
        Token granted;
        lock (sync)
        {
            switch (grant)
            {
                case "password":
                    string user = form.GetValueOrDefault("username") ?? "";
                    if (!users.TryGetValue(user, out var password) || password != form.GetValueOrDefault("password"))
                        return Error(400, "invalid_grant", "The user name or password is incorrect.");
                    if (Customer(form.GetValueOrDefault("scope")) == null) return Error(400, "invalid_scope", "Expected scope pac.siemfeeder.readonly.<customerId>.");
                    granted = new Token { Subject = user, Scope = form["scope"] };
                    break;
                case "refresh_token":
                    string refresh = form.GetValueOrDefault("refresh_token") ?? "";
                    if (!refreshTokens.Remove(refresh, out granted)) return Error(400, "invalid_grant", "The refresh token is not valid.");
                    break;
                case "urn:ietf:params:oauth:grant-type:device_code":
                    string code = form.GetValueOrDefault("device_code") ?? "";
                    if (!devices.TryGetValue(code, out var d) || d.Expires < DateTime.UtcNow) return Error(400, "expired_token");
                    // How often a client polls is not checked, so slow_down, which an OAuth device
                    // flow server sends to a client polling faster than the interval, is never
                    // returned.
                    if (!d.Approved) return Error(400, "authorization_pending");
                    devices.Remove(code);
                    granted = new Token { Subject = "device:" + d.UserCode, Scope = d.Scope };
                    break;
                default:
                    return Error(400, "unsupported_grant_type");
            }
            string access = NewSecret(), newRefresh = NewSecret();
            accessTokens[access] = new Token { Subject = granted.Subject, Scope = granted.Scope, Expires = DateTime.UtcNow.AddSeconds(tokenLifetime) };
            refreshTokens[newRefresh] = new Token { Subject = granted.Subject, Scope = granted.Scope };
            return (200, new { access_token = access, refresh_token = newRefresh, token_type = "bearer", expires_in = tokenLifetime, scope = granted.Scope });
        }
    }

    /// <summary>Customer id of a scope list holding pac.siemfeeder.readonly.ID (maybe with .pcop), else null.</summary>
    static string Customer(string scope)
    {
        const string prefix = "pac.siemfeeder.readonly.";
        string s = (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.StartsWith(prefix) && x.Length > prefix.Length);
        if (s == null) return null;
        s = s.Substring(prefix.Length);
        if (s.EndsWith(".pcop")) s = s.Substring(0, s.Length - 5);
        return s.Length > 0 ? s : null;
    }

    static Token Bearer(HttpListenerRequest r, Dictionary<string, Token> store)
    {
        string auth = r.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (sync) return store.TryGetValue(auth.Substring(7).Trim(), out var t) && t.Expires > DateTime.UtcNow ? t : null;
    }

    static string Basic(string base64, out string secret)
    {
        secret = null;
        try
        {
            // The decoded text is split at the first colon as it is; OAuth's client_secret_basic
            // scheme also form-url-decodes the id and the secret, which this stub does not.
            string s = Encoding.UTF8.GetString(Convert.FromBase64String(base64.Trim()));
            int colon = s.IndexOf(':');
            if (colon < 0) return null;
            secret = s.Substring(colon + 1);
            return s.Substring(0, colon);
        }
        catch (FormatException) { return null; }
    }

    static Dictionary<string, string> Form(string text)
    {
        var f = new Dictionary<string, string>();
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? "" : pair.Substring(eq + 1);
            f[WebUtility.UrlDecode(k)] = WebUtility.UrlDecode(v);
        }
        return f;
    }
}
