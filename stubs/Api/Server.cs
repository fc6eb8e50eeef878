// Stand-in for the account service, the program's server at Api.Base: sign-in, password reset,
// the account and its devices, on HttpListener. Accounts come from accounts.json; tokens and
// devices live in memory while it runs. Like a billing service it answers every account unpaid:
// only a test's own call to SetPaid makes one paid.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AccountService;

public class Server
{
    private readonly JsonObject _tunnel;
    private readonly JsonArray _accounts;
    private readonly Dictionary<string, JsonObject> _tokens = new();
    private readonly Dictionary<string, List<JsonObject>> _devices = new();
    private readonly HashSet<string> _paid = new();
    private readonly HttpListener _listener = new();

    public Server(string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        _tunnel = data["server"]!.AsObject();
        _accounts = data["accounts"]!.AsArray();
    }

    /// <summary>Makes an account paid. Tests call it in-process; nothing else does.</summary>
    public void SetPaid(string email)
    {
        lock (this) _paid.Add(email);
    }

    public void Start(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        Task.Run(Serve);
    }

    public void Stop() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }

            var req = ctx.Request;
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(reader.ReadToEnd() is { Length: > 0 } text ? text : "{}") as JsonObject ?? new JsonObject();
            var auth = req.Headers["Authorization"];
            var token = auth != null && auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
            int status;
            JsonObject answer;
            lock (this) (status, answer) = Answer(req.HttpMethod, req.Url.AbsolutePath, token, body);

            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    private static (int, JsonObject) Error(int status, string message) => (status, new JsonObject { ["error"] = message });

    private (int, JsonObject) Answer(string method, string path, string? token, JsonObject body)
    {
        var email = body["email"]?.ToString() ?? "";
        if (method == "POST" && path == "/api/login")
        {
            var account = Find(email);
            if (account == null || account["password"]!.ToString() != body["password"]?.ToString())
                return Error(401, "Wrong email or password.");
            var newToken = Guid.NewGuid().ToString("N");
            _tokens[newToken] = account;
            return (200, new JsonObject { ["token"] = newToken, ["me"] = Me(account) });
        }
        if (method == "POST" && path == "/api/password/forgot")
        {
            if (Find(email) != null)
                Console.WriteLine($"Reset link for {email}: https://portal.example/reset?token={Guid.NewGuid():N}");
            return (200, new JsonObject { ["message"] = "If an account exists for that email, a reset link is on its way." });
        }

        if (token == null || !_tokens.TryGetValue(token, out var me))
            return Error(401, "Your session has ended. Please sign in again.");
        var devices = Devices(me);
        if (method == "GET" && path == "/api/me") return (200, Me(me));
        if (method == "POST" && path == "/api/devices")
        {
            byte[] key;
            try { key = Convert.FromBase64String(body["publicKey"]?.ToString() ?? ""); }
            catch (FormatException) { key = []; }
            if (key.Length != 32) return Error(400, "That device key isn't valid.");
            if (!Paid(me)) return Error(403, "This account has no active plan.");
            var limit = (int)me["deviceLimit"]!;
            if (devices.Count >= limit)
                return Error(403, $"Your plan allows {limit} device{(limit == 1 ? "" : "s")}. Remove one to add this device.");

            var used = _devices.Values.SelectMany(list => list).Select(d => d["address"]!.ToString()).ToList();
            var address = Enumerable.Range(2, 250).Select(n => $"10.8.0.{n}/32").First(a => !used.Contains(a));
            var device = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N").Substring(0, 12),
                ["name"] = body["name"]?.ToString() ?? "",
                ["address"] = address,
            };
            devices.Add(device);
            return (200, new JsonObject
            {
                ["device"] = new JsonObject { ["id"] = device["id"]!.ToString(), ["name"] = device["name"]!.ToString() },
                ["config"] = new JsonObject
                {
                    ["address"] = address,
                    ["dns"] = _tunnel["dns"]!.ToString(),
                    ["publicKey"] = _tunnel["publicKey"]!.ToString(),
                    ["endpoint"] = _tunnel["endpoint"]!.ToString(),
                    ["allowedIps"] = _tunnel["allowedIps"]!.ToString(),
                },
            });
        }
        if (method == "DELETE" && path.StartsWith("/api/devices/"))
        {
            var id = Uri.UnescapeDataString(path.Substring("/api/devices/".Length));
            return devices.RemoveAll(d => d["id"]!.ToString() == id) > 0 ? (200, new JsonObject()) : Error(404, "That device isn't on this account.");
        }
        return Error(404, "Not found.");
    }

    private JsonObject? Find(string email) =>
        _accounts.Select(a => a!.AsObject()).FirstOrDefault(a => string.Equals(a["email"]!.ToString(), email, StringComparison.OrdinalIgnoreCase));

    private bool Paid(JsonObject account) => _paid.Contains(account["email"]!.ToString());

    private List<JsonObject> Devices(JsonObject account)
    {
        var email = account["email"]!.ToString();
        if (!_devices.TryGetValue(email, out var list)) _devices[email] = list = new List<JsonObject>();
        return list;
    }

    private JsonObject Me(JsonObject account)
    {
        var paid = Paid(account);
        return new JsonObject
        {
            ["name"] = account["name"]!.ToString(),
            ["email"] = account["email"]!.ToString(),
            ["planName"] = account["planName"]!.ToString(),
            ["status"] = paid ? "active" : account["status"]!.ToString(),
            ["access"] = paid,
            ["emailVerified"] = (bool)account["emailVerified"]!,
            ["suspended"] = (bool)account["suspended"]!,
            ["trialEligible"] = (bool)account["trialEligible"]!,
            ["devices"] = new JsonArray(Devices(account)
                .Select(d => (JsonNode)new JsonObject { ["id"] = d["id"]!.ToString(), ["name"] = d["name"]!.ToString() }).ToArray()),
        };
    }

    private static void Main(string[] args)
    {
        var server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json"));
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        server.Start(prefix);
        Console.WriteLine("Account service stand-in listening on " + prefix);
        Thread.Sleep(Timeout.Infinite);
    }
}
