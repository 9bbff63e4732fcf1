// Stand-in for nakama-unity's UnityWebRequestAdapter: hands every request on to NakamaClient's own HttpRequestAdapter.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nakama
{
    public sealed class UnityWebRequestAdapter : IHttpAdapter
    {
        public static UnityWebRequestAdapter Instance { get; } = new UnityWebRequestAdapter();

        private readonly IHttpAdapter _inner = HttpRequestAdapter.WithGzip();

        private UnityWebRequestAdapter() { }

        public ILogger Logger
        {
            get => _inner.Logger;
            set => _inner.Logger = value;
        }

        public TransientExceptionDelegate TransientExceptionDelegate => _inner.TransientExceptionDelegate;

        public Task<string> SendAsync(string method, Uri uri, IDictionary<string, string> headers, byte[] body, int timeoutSec, CancellationToken? cancellationToken)
            => _inner.SendAsync(method, uri, headers, body, timeoutSec, cancellationToken);
    }
}
