// Stand-in for Unity's web requests (UnityEngine.Networking.UnityWebRequest): a real HTTP request through System.Net.Http, waited on by coroutines.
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
        public byte[] data { get; internal set; } = new byte[0];

        public string text => Encoding.UTF8.GetString(data);

        public bool isDone { get; internal set; }

        /// <summary>
        /// Empty here, while Unity's handler frees its native buffers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest Request;

        public UnityWebRequest webRequest => Request;

        public override bool isDone => Request.isDone;

        internal override void Begin() => Request.Begin();
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>Stand-in only: hosts answered by a server on this machine, each by that server's base address
        /// (http://127.0.0.1:port). Any other host but this machine is not reached: the stand-in never goes out.</summary>
        public static readonly Dictionary<string, string> LocalHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private Task _task;
        private volatile bool _done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public string url { get; set; }

        public string method { get; set; }

        /// <summary>Seconds before the request is given up; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone => _done;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Begin();
            return new UnityWebRequestAsyncOperation { Request = this };
        }

        internal void Begin()
        {
            // A second send returns quietly with a new operation over the same request, where
            // Unity throws.
            if (_task != null) return;
            string address = Local(url);
            _task = Task.Run(() => Fetch(address));
        }

        private static string Local(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return url;
            if (LocalHosts.TryGetValue(uri.Host, out string local)) return local.TrimEnd('/') + uri.PathAndQuery;
            // A host neither mapped nor loopback gives null, which Fetch reports as a connection
            // error, so this stub never reaches the network as Unity would.
            return uri.IsLoopback ? url : null;
        }

        private async Task Fetch(string address)
        {
            if (address == null)
            {
                result = Result.ConnectionError;
                error = "Cannot resolve destination host";
                _done = true;
                return;
            }
            using var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), address);
                using HttpResponseMessage response = await Client.SendAsync(message, cancel.Token);
                responseCode = (long)response.StatusCode;
                byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                if (downloadHandler != null)
                {
                    downloadHandler.data = body;
                    downloadHandler.isDone = true;
                }
                if (response.IsSuccessStatusCode)
                {
                    result = Result.Success;
                }
                else
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is UriFormatException)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host: " + e.Message;
            }
            finally
            {
                _done = true;
            }
        }

        public void Dispose() => downloadHandler?.Dispose();
    }
}
