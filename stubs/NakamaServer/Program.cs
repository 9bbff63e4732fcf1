// Stand-in for the Nakama server process: settings, the REST routes and the realtime socket route (state is in memory).
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NakamaServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// Nakama's HTTP API uses this same default port. Its gRPC API and console, which Nakama serves on
// neighbouring ports, have no counterpart in this stub.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:7350");

var hub = new Hub(Settings.From(builder.Configuration));
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });

app.MapGet("/healthcheck", () => Http.Json(new JsonObject()));
// Cast to Func so the IResult is written (a plain HttpContext -> Task lambda would bind as a RequestDelegate).
app.MapPost("/v2/account/authenticate/device", (Func<HttpContext, Task<IResult>>)(c => hub.Accounts.Authenticate(c, "device")));
app.MapPost("/v2/account/authenticate/custom", (Func<HttpContext, Task<IResult>>)(c => hub.Accounts.Authenticate(c, "custom")));
app.MapPost("/v2/account/session/refresh", (Func<HttpContext, Task<IResult>>)(c => hub.Accounts.Refresh(c)));
app.MapGet("/v2/account", (HttpContext c) => hub.Accounts.Account(c));
app.MapMethods("/v2/rpc/{id}", new[] { "GET", "POST" }, (HttpContext c, string id) => hub.Rules.HttpRpc(c, id));
app.Map("/ws", (HttpContext c) => hub.Realtime.Accept(c));

Hub.Log($"settings: server key '{hub.S.ServerKey}', http key '{hub.S.HttpKey}', gs secret '{hub.S.GsSecret}', scene '{hub.S.Scene}', account service {hub.S.AccountUrl}");
app.Run();

namespace NakamaServer
{
    /// <summary>Everything the server holds, behind one lock.</summary>
    sealed class Hub
    {
        public readonly object Gate = new();
        public readonly Settings S;
        public readonly Accounts Accounts;
        public readonly Realtime Realtime;
        public readonly Matchmaker Matchmaker;
        public readonly GameRules Rules;

        public Hub(Settings s)
        {
            S = s;
            Accounts = new Accounts(this);
            Realtime = new Realtime(this);
            Matchmaker = new Matchmaker(this);
            Rules = new GameRules(this);
        }

        public static void Log(string line) => Console.WriteLine($"[nakama] {DateTime.Now:HH:mm:ss} {line}");
    }

    /// <summary>Command line (--name value) first, then the environment, then the dev default.</summary>
    sealed record Settings(string ServerKey, string HttpKey, string GsSecret, string TokenKey, string RefreshKey,
        int TokenExpirySec, int RefreshExpirySec, int HeartbeatSec, int TicketTtlSec, int JoinTimeoutSec, string Scene,
        string AccountUrl, string AccountKey)
    {
        public static Settings From(IConfiguration c)
        {
            string Get(string arg, string env, string dev) => c[arg] ?? c[env] ?? dev;
            int Int(string arg, string env, int dev) => int.TryParse(Get(arg, env, null), out var v) && v > 0 ? v : dev;
            // Nakama's own defaults are 60 seconds for the session token and 3600 seconds for the
            // refresh token. This stub defaults to two hours and seven days instead.
            return new Settings(
                ServerKey: Get("server-key", "NAKAMA_SERVER_KEY", "jd_dev_serverkey_change_me"),
                HttpKey: Get("http-key", "NAKAMA_HTTP_KEY", "defaulthttpkey"),
                GsSecret: Get("gs-secret", "GS_SHARED_SECRET", "jd_dev_gs_secret_change_me"),
                TokenKey: Get("token-key", "NAKAMA_TOKEN_KEY", "defaultencryptionkey"),
                RefreshKey: Get("refresh-key", "NAKAMA_REFRESH_KEY", "defaultrefreshencryptionkey"),
                TokenExpirySec: Int("token-expiry-sec", "NAKAMA_TOKEN_EXPIRY_SEC", 7200),
                RefreshExpirySec: Int("refresh-expiry-sec", "NAKAMA_REFRESH_EXPIRY_SEC", 604800),
                HeartbeatSec: Int("heartbeat-sec", "NAKAMA_GS_HEARTBEAT_SEC", 10),
                TicketTtlSec: Int("ticket-ttl-sec", "NAKAMA_TICKET_TTL_SEC", 60),
                JoinTimeoutSec: Int("join-timeout-sec", "NAKAMA_JOIN_TIMEOUT_SEC", 15),
                Scene: Get("scene", "NAKAMA_MATCH_SCENE", "Map_2"),
                // The account service that holds the wallets and match histories: entry fees are taken there when a match
                // forms, and each decided match's results are recorded there.
                AccountUrl: Get("account-url", "ACCOUNT_URL", "http://127.0.0.1:8090/api"),
                AccountKey: Get("account-key", "ACCOUNT_SERVER_KEY", "jd_dev_account_server_key"));
        }
    }

    /// <summary>Nakama's error: thrown by a handler, answered as {error, message, code}.</summary>
    sealed class NakamaError(int status, int code, string message) : Exception(message)
    {
        public int Status { get; } = status;   // HTTP status for REST
        public int Code { get; } = code;       // gRPC code for REST, realtime error code on the socket
    }

    static class Http
    {
        public static IResult Json(JsonNode n, int status = 200) =>
            Results.Text(J.Write(n), "application/json", Encoding.UTF8, status);

        public static IResult Error(int status, int code, string message) =>
            Json(new JsonObject { ["error"] = message, ["message"] = message, ["code"] = code }, status);

        public static async Task<string> Body(HttpContext c)
        {
            using var reader = new StreamReader(c.Request.Body, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }
    }

    /// <summary>Small JSON helpers; numbers may arrive as strings (int64 in Nakama's JSON) and back.</summary>
    static class J
    {
        static readonly JsonSerializerOptions Opts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Write(JsonNode n) => n.ToJsonString(Opts);

        public static JsonObject Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
            try { return JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return null; }
        }

        public static string Str(JsonObject o, string key) =>
            o?[key] is JsonValue v ? (v.TryGetValue(out string s) ? s : v.ToJsonString()) : null;

        public static double? Num(JsonObject o, string key)
        {
            if (o?[key] is not JsonValue v) return null;
            if (v.TryGetValue(out double d)) return d;
            return v.TryGetValue(out string s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d) ? d : null;
        }

        public static bool Bool(JsonObject o, string key) =>
            o?[key] is JsonValue v && (v.TryGetValue(out bool b) ? b : v.TryGetValue(out string s) && s == "true");

        public static Dictionary<string, string> StrMap(JsonObject o, string key)
        {
            var map = new Dictionary<string, string>();
            if (o?[key] is JsonObject m) foreach (var (k, _) in m) map[k] = Str(m, k);
            return map;
        }

        public static Dictionary<string, double> NumMap(JsonObject o, string key)
        {
            var map = new Dictionary<string, double>();
            if (o?[key] is JsonObject m) foreach (var (k, _) in m) if (Num(m, k) is double d) map[k] = d;
            return map;
        }

        public static JsonObject Obj<T>(Dictionary<string, T> map)
        {
            var o = new JsonObject();
            foreach (var (k, v) in map) o[k] = JsonValue.Create(v);
            return o;
        }

        public static string Base64(JsonNode n) => Convert.ToBase64String(Encoding.UTF8.GetBytes(Write(n)));
    }
}
