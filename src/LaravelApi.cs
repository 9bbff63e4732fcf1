using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Minimal JSON client for the Laravel account service. Uses UnityWebRequest
/// (not HttpClient) so it behaves on every platform this game ships on,
/// including WebGL.
///
/// <para>
/// Nothing here touches Nakama. The two systems are deliberately independent:
/// Nakama keeps owning multiplayer identity and realtime matches, Laravel
/// keeps the account record the site and API will read.
/// </para>
/// </summary>
public static class LaravelApi
{
    /// <summary>
    /// UnityWebRequest timeout is in whole seconds; a request slower than this ends as a connection
    /// error, which GETs treat as transient and retry.
    /// </summary>
    private const int TimeoutSeconds = 10;

    /// <summary>
    /// The backend's wire format is snake_case; C# fields are PascalCase.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver
        {
            NamingStrategy = new SnakeCaseNamingStrategy(),
        },
        NullValueHandling = NullValueHandling.Ignore,
    };

    private static string _baseUrl;

    /// <summary>True once <see cref="Configure"/> has been given a usable address.</summary>
    public static bool IsConfigured => !string.IsNullOrEmpty(_baseUrl);

    public static void Configure(OnlineConfig config)
    {
        // Trailing slashes are trimmed so joining with a path that starts with "/" never yields
        // "//". A null config or null address leaves the client unconfigured.
        _baseUrl = config != null ? config.laravelBaseUrl?.TrimEnd('/') : null;
    }

    // ── REST helpers ──

    public static Task<T> GetAsync<T>(string path) => SendWithRetryAsync<T>("GET", path, null);

    public static Task<TRes> PostAsync<TReq, TRes>(string path, TReq body)
        => SendAsync<TRes>("POST", path, JsonConvert.SerializeObject(body, JsonSettings));

    /// <summary>
    /// Sends an empty JSON object rather than no body, so the request still carries a JSON content
    /// type.
    /// </summary>
    public static Task<TRes> PostAsync<TRes>(string path)
        => SendAsync<TRes>("POST", path, "{}");

    public static Task<T> PatchAsync<TReq, T>(string path, TReq body)
        => SendAsync<T>("PATCH", path, JsonConvert.SerializeObject(body, JsonSettings));

    public static Task DeleteAsync(string path)
        => SendAsync<EmptyResponse>("DELETE", path, null);

    /// <summary>
    /// GETs retry a couple of times before giving up, with a doubling delay.
    ///
    /// <para>
    /// Only done for GET - a write that actually landed must never be sent a
    /// second time just because the response was slow.
    /// </para>
    /// </summary>
    private static async Task<T> SendWithRetryAsync<T>(string method, string path, string body)
    {
        int delayMs = 500;
        // Three attempts at most: attempts 0 and 1 may retry, attempt 2 rethrows. Waits are 500 ms
        // then 1000 ms, about 1.5 s of delay plus up to three timeouts.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return await SendAsync<T>(method, path, body);
            }
            catch (LaravelApiException e) when (attempt < 2
                && (e.StatusCode == 0 || e.StatusCode >= 500))
            {
                // Transient - status 0 is a connection failure or timeout,
                // 5xx is the server erroring. A 4xx is a real answer
                // that waiting won't change, so those still propagate.
                await Task.Delay(delayMs);
                delayMs *= 2;
            }
        }
    }

    private static async Task<T> SendAsync<T>(string method, string path, string body)
    {
        if (!IsConfigured)
            throw new LaravelApiException(0, "not_configured", "LaravelApi.Configure was never called.");

        string url = _baseUrl + (path.StartsWith("/") ? path : "/" + path);
        using var request = new UnityWebRequest(url, method);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = TimeoutSeconds;
        request.SetRequestHeader("Accept", "application/json");

        if (body != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            request.SetRequestHeader("Content-Type", "application/json");
        }

        // The token is read on every send, so a sign-in or sign-out takes effect on the next
        // request with no reconfiguration.
        var token = LaravelSession.Token;
        if (!string.IsNullOrEmpty(token))
            request.SetRequestHeader("Authorization", "Bearer " + token);

        var tcs = new TaskCompletionSource<bool>();
        // Bridges Unity's completion callback to a Task. TrySetResult keeps a second completion
        // from throwing.
        request.SendWebRequest().completed += _ => tcs.TrySetResult(true);
        await tcs.Task;

        // A ProtocolError carries an HTTP status and, usually, a JSON body
        // worth surfacing, so it is left to the status check below.
        if (request.result == UnityWebRequest.Result.ConnectionError ||
            request.result == UnityWebRequest.Result.DataProcessingError)
            throw new LaravelApiException(0, "connection_failed", request.error ?? "Connection failed.");

        var text = request.downloadHandler.text;
        if (request.responseCode < 200 || request.responseCode >= 300)
            throw LaravelApiException.FromResponse((int) request.responseCode, text);

        // An empty body on a 2xx returns default(T), so callers can get null even for reference
        // response types.
        if (typeof(T) == typeof(EmptyResponse) || string.IsNullOrEmpty(text))
            return default;

        try
        {
            return JsonConvert.DeserializeObject<T>(text, JsonSettings);
        }
        catch (JsonException e)
        {
            // Parse failures keep the real 2xx status but use code "bad_payload", so they are
            // never retried as transient.
            throw new LaravelApiException((int) request.responseCode, "bad_payload",
                $"Could not parse response from {path}: {e.Message}");
        }
    }

    public sealed class EmptyResponse { }
}
