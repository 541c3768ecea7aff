// Stand-in for UnityEngine.Networking: UnityWebRequest.Get makes a real GET on a background thread.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? null : Encoding.UTF8.GetString(data); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        UnityWebRequestAsyncOperation operation;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get { return operation != null && operation.isDone; } }

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerBuffer() }; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            new Thread(Run) { IsBackground = true, Name = "UnityWebRequest" }.Start();
            return operation;
        }

        void Run()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = WebRequest.Create(url);
                request.Method = method;
                using (var response = request.GetResponse()) Store(response);
                result = Result.Success;
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                Store(r);
                result = Result.ProtocolError;
                error = "HTTP/1.1 " + (int)r.StatusCode + " " + r.StatusDescription;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            operation.isDone = true;
        }

        void Store(WebResponse response)
        {
            var buffer = new MemoryStream();
            using (var s = response.GetResponseStream()) s.CopyTo(buffer);
            if (downloadHandler != null) downloadHandler.data = buffer.ToArray();
        }

        /// <summary>
        /// Dispose does nothing in this stub, and the background thread keeps running to
        /// completion. In Unity, Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
