// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest doing real HTTP over one shared HttpClient
// (and file:// reads); only what the game calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly string _url, _method;
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource _abort;
        long _received, _expected = -1;
        bool _done;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>Unity's form: UTF-8, %XX in capitals, a space as '+'.</summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s).Replace("%20", "+");

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public float downloadProgress => _done ? 1f : _expected > 0 ? (float)_received / _expected : 0f;

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public string GetResponseHeader(string name)
        {
            lock (_responseHeaders) return _responseHeaders.TryGetValue(name, out var value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call starts another run on the same request, and its results overwrite the
            // first. Unity throws InvalidOperationException when a request is sent twice.
            _abort = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            return new UnityWebRequestAsyncOperation(Task.Run(Run));
        }

        async Task Run()
        {
            try
            {
                var uri = new Uri(_url);
                if (uri.IsFile)
                {
                    byte[] bytes = await File.ReadAllBytesAsync(uri.LocalPath, _abort.Token);
                    _expected = bytes.Length;
                    Receive(bytes, bytes.Length);
                }
                else await Exchange(uri);
                downloadHandler?.Complete();
                if (responseCode >= 400) result = Result.ProtocolError;
                else result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host";
                downloadHandler?.Abort();
            }
            _done = true;
        }

        async Task Exchange(Uri uri)
        {
            using var request = new HttpRequestMessage(new HttpMethod(_method), uri);
            if (uploadHandler != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.Data);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
            }
            foreach (var header in _headers)
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value) && request.Content != null)
                {
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _abort.Token);
            responseCode = (long)response.StatusCode;
            lock (_responseHeaders)
            {
                foreach (var header in response.Headers) _responseHeaders[header.Key] = string.Join(", ", header.Value);
                foreach (var header in response.Content.Headers) _responseHeaders[header.Key] = string.Join(", ", header.Value);
            }
            if (responseCode >= 400) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
            _expected = response.Content.Headers.ContentLength ?? -1;
            using var stream = await response.Content.ReadAsStreamAsync(_abort.Token);
            var buffer = new byte[81920];
            int count;
            while ((count = await stream.ReadAsync(buffer, _abort.Token)) > 0) Receive(buffer, count);
        }

        void Receive(byte[] buffer, int count)
        {
            downloadHandler?.Receive(buffer, count);
            _received += count;
        }

        public void Dispose()
        {
            if (_abort != null && !_done) _abort.Cancel();
            downloadHandler?.Dispose();
        }
    }

    /// <summary>
    /// Done once the request's task has finished. Headless frames run far faster than real time, so the
    /// first read of isDone waits for the answer: a local server answers within a frame in Unity too.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task) => _task = task;

        protected internal override bool IsDoneCore
        {
            get
            {
                ((IAsyncResult)_task).AsyncWaitHandle.WaitOne();
                return true;
            }
        }
    }

    public class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;
        public string text => data == null ? null : Encoding.UTF8.GetString(data);

        internal virtual void Receive(byte[] buffer, int count) { }
        internal virtual void Complete() { }
        internal virtual void Abort() { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _buffer = new MemoryStream();

        public override byte[] data => _buffer.ToArray();
        internal override void Receive(byte[] buffer, int count) => _buffer.Write(buffer, 0, count);
    }

    /// <summary>Writes the body to a file as it arrives.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;

        public DownloadHandlerFile(string path) => _path = path;

        public bool removeFileOnAbort { get; set; }

        FileStream File => _file ??= new FileStream(_path, FileMode.Create, FileAccess.Write);

        internal override void Receive(byte[] buffer, int count) => File.Write(buffer, 0, count);
        internal override void Complete() => File.Dispose();

        internal override void Abort()
        {
            _file?.Dispose();
            if (removeFileOnAbort && System.IO.File.Exists(_path)) System.IO.File.Delete(_path);
        }

        public override void Dispose() => _file?.Dispose();
    }

    /// <summary>No audio decoder: the clip comes back missing.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAudioClip() };
    }

    public class UploadHandler
    {
        internal byte[] Data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => Data = data;
    }
}
