// Stand-in for the engine's web requests (UnityEngine.Networking): file:// addresses are read
// from disk; there is no network, so any other address fails with a connection error.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : System.Text.Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }
    /// <summary>
    /// The path is ignored, so this stub writes no file and keeps any downloaded bytes in memory;
    /// Unity's DownloadHandlerFile writes the received data to that path.
    /// </summary>
    public class DownloadHandlerFile : DownloadHandler { public DownloadHandlerFile(string path) { } public bool removeFileOnAbort { get; set; } }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioType m_Type;
        internal string m_Uri;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Uri = url; m_Type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri.ToString(), audioType) { }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => MakeClip();

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.MakeClip();

        /// <summary>Reads the length from a WAV header; other formats get a one-second blank clip.</summary>
        internal AudioClip MakeClip()
        {
            if (m_Data == null) return null;
            int channels = 1, rate = 44100, samples = rate;
            if (m_Type == AudioType.WAV && m_Data.Length >= 44 && m_Data[0] == 'R' && m_Data[1] == 'I')
            {
                channels = Math.Max(1, (int)BitConverter.ToInt16(m_Data, 22));
                rate = BitConverter.ToInt32(m_Data, 24);
                int bits = Math.Max(8, (int)BitConverter.ToInt16(m_Data, 34));
                samples = Math.Max(1, (m_Data.Length - 44) / (channels * bits / 8));
            }
            string name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(m_Uri ?? string.Empty));
            return AudioClip.Create(name, samples, channels, rate, false);
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }
        /// <summary>
        /// Any loaded bytes give a blank 2×2 texture here, unlike Unity, which decodes the image
        /// into a texture of its real size.
        /// </summary>
        public Texture2D texture => m_Data == null ? null : new Texture2D(2, 2);
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public class UploadHandler : IDisposable { public void Dispose() { } }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { } }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public float downloadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.m_Data?.Length ?? 0);
        /// <summary>
        /// Request headers are dropped, and GetResponseHeader always returns null, where Unity
        /// sends and reports headers.
        /// </summary>
        public void SetRequestHeader(string name, string value) { }
        public string GetResponseHeader(string name) => null;

        /// <summary>
        /// The request finishes inside this call, so isDone is already true on return; in Unity,
        /// isDone turns true only after later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            downloadHandler ??= new DownloadHandlerBuffer();
            string path = null;
            // A file URI names a local path whatever the count of slashes ("file:////tmp/a" too).
            if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { string local = Uri.UnescapeDataString(url.Substring(5).TrimStart('/')); path = Path.IsPathRooted(local) ? local : "/" + local; }
            else if (url != null && Path.IsPathRooted(url)) path = url;
            if (path != null && File.Exists(path))
            {
                downloadHandler.m_Data = File.ReadAllBytes(path);
                responseCode = 200;
                result = Result.Success;
            }
            else if (path != null)
            {
                responseCode = 404;
                error = "Cannot find file: " + path;
                result = Result.ConnectionError;
            }
            else
            {
                error = "Cannot connect to destination host";
                result = Result.ConnectionError;
            }
            downloadHandler.isDone = true;
            isDone = true;
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Complete();
            return op;
        }
        public void Abort() { }
        /// <summary>
        /// Nothing is released here, and disposeDownloadHandlerOnDispose is ignored, where Unity
        /// disposes the handlers with the request.
        /// </summary>
        public void Dispose() { }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.ToString());
        public static string EscapeURL(string s) => Uri.EscapeDataString(s);
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.ToString(), audioType);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => GetTexture(uri);
    }
}
