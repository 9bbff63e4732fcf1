using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

[Serializable]
public class TicketValidation
{
    public bool   ok;
    public string user_id;
    public string username;
    public string match_id;
    public string mode;
    public int    team;
    public int    slot;
    public string scene;
}

[Serializable]
public class RegisterResult
{
    public bool   ok;
    public string server_id;
    public int    heartbeat_sec;
}

[Serializable]
public class HeartbeatResult
{
    public bool ok;
    public bool reregister;
}

/// <summary>
/// Calls the Nakama runtime RPCs over HTTP using UnityWebRequest, authenticated with the
/// server's HTTP key and a shared secret.
/// </summary>
public class NakamaServerApi : MonoBehaviour
{
    private static NakamaServerApi _instance;
    public static NakamaServerApi Instance
    {
        get
        {
            if (_instance != null)
                return _instance;

            var go = new GameObject("[NakamaServerApi]");
            _instance = go.AddComponent<NakamaServerApi>();
            DontDestroyOnLoad(go);
            return _instance;
        }
    }

    private string _baseUrl;
    private string _httpKey;
    private string _sharedSecret;

    public bool IsConfigured =>
        !string.IsNullOrEmpty(_baseUrl) &&
        !string.IsNullOrEmpty(_httpKey) &&
        !string.IsNullOrEmpty(_sharedSecret);

    /// <summary>
    /// Called once at boot. baseUrl is the Nakama HTTP address, e.g. "http://192.168.0.103:7350".
    /// </summary>
    public void Configure(string baseUrl, string httpKey, string sharedSecret)
    {
        // A trailing slash is removed so the "/v2/rpc" joined on later does not produce a double
        // slash.
        _baseUrl      = baseUrl?.TrimEnd('/');
        _httpKey      = httpKey;
        _sharedSecret = sharedSecret;
    }

    /// <summary>
    /// Generic caller. `innerJson` is the JSON object the RPC's own fields come in
    /// (e.g. { "ticket": "..." }); the shared secret is merged in as a top-level field.
    /// onDone(success, payload) - payload is the RPC's own JSON response string.
    /// </summary>
    public IEnumerator Rpc(string rpcId, string innerJson, Action<bool, string> onDone)
    {
        if (!IsConfigured)
        {
            onDone?.Invoke(false, "NakamaServerApi is not configured");
            yield break;
        }

        // The payload travels as a JSON string literal holding the RPC's own object.
        var json = Quote(InjectSecret(innerJson, _sharedSecret));

        // Nakama requires the http_key URL parameter for HTTP-key authenticated RPCs.
        // EscapeURL matters: a key with +, =, or & in it would otherwise corrupt the query.
        var url = $"{_baseUrl}/v2/rpc/{rpcId}?http_key={UnityWebRequest.EscapeURL(_httpKey)}";

        // using disposes the request and its handlers when the coroutine finishes or is stopped.
        using var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
        request.uploadHandler   = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/json");
        // Timeout is in seconds.
        request.timeout = 10;

        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            onDone?.Invoke(false, $"{rpcId}: {request.error} {request.downloadHandler?.text}");
            yield break;
        }

        // Nakama's POST /v2/rpc/<id> response is itself a JSON object:
        //   { "payload": "<the RPC's own return value, as a JSON string>" }
        var envelope = JsonUtility.FromJson<RpcEnvelope>(request.downloadHandler.text);
        // An empty response or one without a payload gives an empty string, reported as a success.
        onDone?.Invoke(true, envelope?.payload ?? string.Empty);
    }

    /// <summary>
    /// Wraps a value as a JSON string literal, escaping quotes, backslashes and control
    /// characters.
    /// </summary>
    static string Quote(string value)
    {
        return "\"" + Escape(value) + "\"";
    }

    /// <summary>
    /// Merges the shared secret into the RPC's own payload as a top-level field.
    /// </summary>
    static string InjectSecret(string json, string secret)
    {
        // An empty object gets just the secret, avoiding a trailing comma after it.
        if (string.IsNullOrWhiteSpace(json) || json.Trim() == "{}")
            return "{\"secret\":\"" + Escape(secret) + "\"}";

        var trimmed = json.Trim();
        // Anything other than an object is dropped and only the secret is sent; the call still
        // goes ahead.
        if (!trimmed.StartsWith("{") || !trimmed.EndsWith("}"))
        {
            Debug.LogError($"NakamaServerApi: payload is not a JSON object: {json}");
            return "{\"secret\":\"" + Escape(secret) + "\"}";
        }

        // The secret is inserted after the opening brace; e.g. {"ticket":"x"} becomes
        // {"secret":"s","ticket":"x"}.
        return "{\"secret\":\"" + Escape(secret) + "\"," + trimmed.Substring(1);
    }

    static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length + 16);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (ch < 0x20)
                        sb.Append("\\u").Append(((int)ch).ToString("x4"));
                    else
                        sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Wire form of a Nakama RPC response: the RPC's own return value arrives as a
    /// JSON-encoded STRING under "payload", not as a nested object.</summary>
    [Serializable]
    private class RpcEnvelope
    {
        public string payload;
    }
}
