// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient. Post(uri, data,
// contentType) sends the text with that content type; SetRequestHeader sets the header; result, error
// and downloadHandler.text are as Unity has them.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly string uri;
        readonly HttpContent content;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        UnityWebRequest(string uri, HttpContent content)
        {
            this.uri = uri;
            this.content = content;
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType) => new UnityWebRequest(uri, new StringContent(postData, System.Text.Encoding.UTF8, MediaTypeHeaderValue.Parse(contentType)));

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Send());

        async Task Send()
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
                foreach (KeyValuePair<string, string> h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value); }
                    else { request.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                }
                using HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                downloadHandler.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode) { result = Result.Success; }
                else
                {
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                error = "Cannot connect to destination host";
                result = Result.ConnectionError;
            }
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Dispose releases the resources the
        /// request holds.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly Task task;

        internal UnityWebRequestAsyncOperation(Task task) { this.task = task; }

        public override bool isDone => task.IsCompleted;
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }
}
