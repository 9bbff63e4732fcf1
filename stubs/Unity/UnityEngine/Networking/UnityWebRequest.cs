// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient, completion raised on the Engine loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private Dictionary<string, string> _responseHeaders;

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Whole seconds; 0 means none.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) => _headers[name] = value;
        public string GetRequestHeader(string name) => _headers.TryGetValue(name, out var v) ? v : null;

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            // Calling this twice starts a second request in this stub, whereas Unity throws for a
            // request that has already been sent.
            _ = RunAsync(op);
            return op;
        }

        private async Task RunAsync(UnityWebRequestAsyncOperation op)
        {
            int session = Engine.Session;
            Result r; long code = 0; string err = null; byte[] body = null; Dictionary<string, string> headers = null;
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    var ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in _headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await Http.SendAsync(msg, cts.Token).ConfigureAwait(false);
                code = (long)resp.StatusCode;
                body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                headers = new Dictionary<string, string>();
                foreach (var h in resp.Headers) headers[h.Key.ToLowerInvariant()] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) headers[h.Key.ToLowerInvariant()] = string.Join(", ", h.Value);
                if (code >= 400)
                {
                    r = Result.ProtocolError;
                    err = $"HTTP/1.1 {code} {resp.ReasonPhrase}";
                }
                else r = Result.Success;
            }
            catch (OperationCanceledException)
            {
                r = Result.ConnectionError; err = "Request timeout";
            }
            catch (HttpRequestException)
            {
                r = Result.ConnectionError; err = "Cannot connect to destination host";
            }
            catch (Exception e)
            {
                r = Result.ConnectionError; err = e.Message;
            }

            Engine.Post(session, () =>
            {
                result = r; responseCode = code; error = err; _responseHeaders = headers; isDone = true;
                if (downloadHandler != null) { downloadHandler.data = body; downloadHandler.isDone = true; }
                op.Complete();
            });
        }

        /// <summary>
        /// Dispose does nothing in this stub. Unity aborts a request still in flight. Here the
        /// request runs on, and its result is still written back on the Engine loop.
        /// </summary>
        public void Dispose() { }
    }
}
