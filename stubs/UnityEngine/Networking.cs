// Stand-in for the Unity engine (no Unity on this machine): UnityWebRequest over HttpClient.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] _data;

        public byte[] data => _data;
        /// <summary>
        /// Dispose frees nothing here and data stays readable afterwards, whereas in Unity
        /// disposing a download handler releases the native buffer that holds its data.
        /// </summary>
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    // isDone turns true once the HTTP call has finished; usable with `yield return`.
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal volatile bool _finished;

        public UnityWebRequest webRequest { get; internal set; }

        public override bool isDone
        {
            get => _finished;
            internal set => _finished = value;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) =>
            new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>
        /// Run reads url, method and timeout before its first await, so setting them after
        /// SendWebRequest has no effect here, whereas Unity throws an InvalidOperationException
        /// when a field of a request already sent is changed.
        /// </summary>
        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            _op = new UnityWebRequestAsyncOperation { webRequest = this };
            _ = Run();
            return _op;
        }

        async Task Run()
        {
            try
            {
                using var req = new HttpRequestMessage(new HttpMethod(method), url);
                if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var resp = await _http.SendAsync(req, _cancel.Token).ConfigureAwait(false);
                var body = await resp.Content.ReadAsByteArrayAsync(_cancel.Token).ConfigureAwait(false);
                responseCode = (long)resp.StatusCode;
                if (downloadHandler != null) downloadHandler._data = body;
                if (resp.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = _disposed ? "Request aborted" : "Request timeout";
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is UriFormatException || ex is InvalidOperationException)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            finally
            {
                _op._finished = true;
            }
        }

        bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_op != null && !_op._finished) _cancel.Cancel();
            downloadHandler?.Dispose();
        }
    }
}
