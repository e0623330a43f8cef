// Stand-in for Unity's UnityEngine.Networking, not Unity itself: UnityWebRequest does real HTTP through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandlerBuffer
    {
        public string text { get; internal set; }
    }

    public abstract class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        HttpClient client;

        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var handler = new HttpClientHandler();
            if (certificateHandler != null)
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificateHandler.Validate(certificate.GetRawCertData());
            client = new HttpClient(handler);
            // When timeout is 0, this stub keeps HttpClient's default of 100 seconds, whereas in
            // Unity a timeout of 0 means the request never times out.
            if (timeout > 0) client.Timeout = TimeSpan.FromSeconds(timeout);
            return new UnityWebRequestAsyncOperation { task = Send() };
        }

        async Task Send()
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null) request.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            try
            {
                using var response = await client.SendAsync(request);
                string text = await response.Content.ReadAsStringAsync();
                if (downloadHandler != null) downloadHandler.text = text;
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (result == Result.ProtocolError) error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Only the HttpClient is disposed here, while Unity's Dispose by default also disposes the
        /// request's upload, download and certificate handlers.
        /// </summary>
        public void Dispose() => client?.Dispose();
    }
}
