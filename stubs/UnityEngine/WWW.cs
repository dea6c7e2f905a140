// Stand-in of the game engine's WWWForm, old WWW download (over UnityWebRequest) and asset bundle Caching.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mimeType)> _fields = new List<(string, byte[], string, string)>();
        readonly string _boundary = "----" + Guid.NewGuid().ToString("N");

        public void AddField(string fieldName, string value) => _fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, null));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public void AddBinaryData(string fieldName, byte[] contents) => AddBinaryData(fieldName, contents, null, null);
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) => AddBinaryData(fieldName, contents, fileName, null);
        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
            => _fields.Add((fieldName, contents, fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));

        bool IsMultipart => _fields.Any(f => f.fileName != null);

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = IsMultipart ? "multipart/form-data; boundary=\"" + _boundary + "\"" : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                if (!IsMultipart)
                    return Encoding.UTF8.GetBytes(string.Join("&", _fields.Select(f => UnityWebRequest.EscapeURL(f.name) + "=" + UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(f.data)))));
                var stream = new MemoryStream();
                void Write(string s) { var b = Encoding.UTF8.GetBytes(s); stream.Write(b, 0, b.Length); }
                foreach (var f in _fields)
                {
                    Write("--" + _boundary + "\r\n");
                    if (f.fileName == null)
                        Write($"Content-Type: text/plain; charset=\"utf-8\"\r\nContent-disposition: form-data; name=\"{f.name}\"\r\n\r\n");
                    else
                        Write($"Content-Type: {f.mimeType}\r\nContent-disposition: form-data; name=\"{f.name}\"; filename=\"{f.fileName}\"\r\n\r\n");
                    stream.Write(f.data, 0, f.data.Length);
                    Write("\r\n");
                }
                Write("--" + _boundary + "--\r\n");
                return stream.ToArray();
            }
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly UnityWebRequest _request;

        public WWW(string url)
        {
            this.url = url;
            _request = UnityWebRequest.Get(url);
            _request.SendWebRequest();
        }

        /// <summary>
        /// The version is ignored and nothing is cached here, so this is a plain download, where
        /// Unity keeps asset bundles in a versioned cache.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) => new WWW(url);

        public string url { get; }
        public bool isDone => _request.isDone;
        public float progress => _request.downloadProgress < 0f ? 0f : _request.downloadProgress;
        public string error => _request.isDone ? _request.error : null;
        public byte[] bytes => _request.isDone ? _request.downloadHandler.data : new byte[0];
        public string text => _request.isDone ? _request.downloadHandler.text : "";
        public AssetBundle assetBundle => _request.isDone && _request.error == null ? AssetBundle.LoadFromMemory(bytes) : null;
        public override bool keepWaiting => !_request.isDone;

        public void Dispose() => _request.Dispose();
    }

    public static class Caching
    {
        public static bool ready => true;
        /// <summary>
        /// Always false here, because nothing is ever cached, while Unity answers from its cache.
        /// </summary>
        public static bool IsVersionCached(string url, int version) => false;
    }
}
