// Stand-in for UnityEngine.Networking: UnityWebRequest does real HTTP through HttpClient.
// Setting STRAFTAT_WEB_BASE (e.g. http://127.0.0.1:8080) sends every request for one of the
// three hosts the plugin talks to (cymerio.com, thunderstore.io, tournaments.example) to that
// base address instead, same path and query; unset, nothing is rewritten.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] d) { data = d; } }
    public class DownloadHandler { internal byte[] bytes = new byte[0]; public string text => Encoding.UTF8.GetString(bytes); public byte[] data => bytes; }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly string[] Redirected = { "cymerio.com", "thunderstore.io", "tournaments.example" };

        public string url, method;
        public int timeout;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        readonly HttpRequestMessage message = new HttpRequestMessage();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value)
        {
            if (!message.Headers.TryAddWithoutValidation(name, value)) (contentHeaders = contentHeaders ?? new System.Collections.Generic.List<(string, string)>()).Add((name, value));
        }
        System.Collections.Generic.List<(string, string)> contentHeaders;

        internal static string Route(string url)
        {
            var b = Environment.GetEnvironmentVariable("STRAFTAT_WEB_BASE");
            var u = new Uri(url);
            if (string.IsNullOrEmpty(b) || !Redirected.Contains(u.Host)) return url;
            return b.TrimEnd('/') + u.PathAndQuery;
        }

        /// <summary>
        /// The request starts on the HttpClient task as soon as this is called, and result,
        /// responseCode, error and the downloaded bytes change from that task's thread when it
        /// ends, not between frames as in Unity, which updates them on the main thread.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        async Task Send()
        {
            message.Method = new HttpMethod(method);
            message.RequestUri = new Uri(Route(url));
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                foreach (var (n, v) in contentHeaders ?? new System.Collections.Generic.List<(string, string)>()) message.Content.Headers.TryAddWithoutValidation(n, v);
            }
            using var cts = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            try
            {
                using var r = await Client.SendAsync(message, cts.Token);
                responseCode = (long)r.StatusCode;
                var body = await r.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (r.IsSuccessStatusCode) result = Result.Success;
                else { error = "HTTP/1.1 " + responseCode + " " + r.ReasonPhrase; result = Result.ProtocolError; }
            }
            catch (OperationCanceledException) { error = "Request timeout"; result = Result.ConnectionError; }
            catch (HttpRequestException e) { error = "Cannot connect to destination host: " + e.Message; result = Result.ConnectionError; }
        }

        public void Dispose() => message.Dispose();
    }
}
