// Stand-in for Unity's UnityWebRequest: a GET with HttpClient on a background task, written to the
// DownloadHandlerFile's path. The plugin only uses it on Windows, to fetch its helper tools.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        internal readonly string path;
        public DownloadHandlerFile(string path) => this.path = path;
        public bool removeFileOnAbort { get; set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest _request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => _request = request;
        public override bool isDone => _request.result != UnityWebRequest.Result.InProgress;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

        readonly string _url;
        readonly CancellationTokenSource _cancel = new();
        UnityWebRequestAsyncOperation _op;
        volatile Result _result;
        volatile float _progress;

        UnityWebRequest(string url) => _url = url;

        public static UnityWebRequest Get(string url) => new(url);

        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result => _result;
        public string error { get; private set; }
        public float downloadProgress => _progress;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call returns the first operation here, while Unity throws, since a request
            // can be sent only once.
            if (_op != null) return _op;
            _op = new UnityWebRequestAsyncOperation(this);
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(Download);
            return _op;
        }

        async Task Download()
        {
            var file = downloadHandler as DownloadHandlerFile;
            Result outcome;
            try
            {
                using var resp = await Http.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
                if (!resp.IsSuccessStatusCode)
                {
                    error = $"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}";
                    outcome = Result.ProtocolError;
                }
                else
                {
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    using var body = await resp.Content.ReadAsStreamAsync(_cancel.Token);
                    // Without a file handler the body is read and dropped.
                    using var sink = file != null ? File.Create(file.path) : Stream.Null;
                    var buf = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = await body.ReadAsync(buf, _cancel.Token)) > 0)
                    {
                        await sink.WriteAsync(buf.AsMemory(0, n), _cancel.Token);
                        done += n;
                        if (total > 0) _progress = (float)done / total;
                    }
                    outcome = Result.Success;
                }
            }
            catch (Exception e)
            {
                // Any cancellation, including one made by Dispose, is reported as a timeout here,
                // while Unity reports an aborted request as aborted.
                error = e is OperationCanceledException ? "Request timeout" : e.Message;
                outcome = Result.ConnectionError;
            }
            if (outcome != Result.Success && file != null && file.removeFileOnAbort)
            {
                try { File.Delete(file.path); } catch { }
            }
            if (outcome == Result.Success) _progress = 1f;
            // Set last, so a caller that sees the request done also sees its error and file.
            _result = outcome;
        }

        public void Dispose()
        {
            // A request disposed while running is aborted.
            _cancel.Cancel();
            downloadHandler?.Dispose();
        }
    }
}
