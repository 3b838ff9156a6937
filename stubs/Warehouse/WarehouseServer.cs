// Stand-in for the model warehouse web service of the CAD host: a small HTTP server on 127.0.0.1,
// started in-process by the Player before the scene, answering WarehouseData's searches from a folder of
// sample models (samples/*.json: the Plug's model format plus "author" and "tags").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

namespace WarehouseStandIn
{
    public static class WarehouseServer
    {
        public const int Port = 17353;
        const int PAGE_SIZE = 12;

        class Sample
        {
            public string id, name, author, path;
            public string[] words;
        }

        [Serializable]
        class JSample
        {
            public string name, author;
            public string[] tags;
        }

        static HttpListener listener;
        static List<Sample> samples;
        static byte[] thumbnail_png;

        /// <summary>
        /// Serves the samples of 'folder' (by default stubs/Warehouse/samples, found upwards from
        /// the program's folder or else from the current folder) at http://127.0.0.1:17353/.
        /// </summary>
        public static void Start(string folder = null)
        {
            if (listener != null)
                return;
            folder = folder ?? FindSamples();
            samples = new List<Sample>();
            if (folder != null)
                foreach (var path in Directory.GetFiles(folder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                {
                    var j = JsonUtility.FromJson<JSample>(File.ReadAllText(path));
                    samples.Add(new Sample
                    {
                        id = Path.GetFileNameWithoutExtension(path), name = j.name ?? "", author = j.author ?? "", path = path,
                        words = Words(j.name).Concat(Words(j.author)).Concat((j.tags ?? new string[0]).SelectMany(Words)).Distinct().ToArray(),
                    });
                }
            var blank = new Texture2D(64, 64);
            var grey = new Color[64 * 64];
            for (int i = 0; i < grey.Length; i++)
                grey[i] = new Color(0.85f, 0.85f, 0.85f);
            blank.SetPixels(grey);
            thumbnail_png = blank.EncodeToPNG();

            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            try
            {
                listener.Start();
            }
            catch (Exception e) when (e is HttpListenerException || e is System.Net.Sockets.SocketException)
            {
                Debug.LogWarning("Warehouse stand-in not started: " + e.Message);
                listener = null;
                return;
            }
            new Thread(Serve) { IsBackground = true, Name = "warehouse stand-in" }.Start();
        }

        static string FindSamples()
        {
            foreach (var start in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    var candidate = Path.Combine(dir.FullName, "stubs", "Warehouse", "samples");
                    if (Directory.Exists(candidate))
                        return candidate;
                }
            return null;
        }

        static IEnumerable<string> Words(string s) =>
            (s ?? "").ToLowerInvariant().Split(new[] { ' ', '-', '_', ',', '.' }, StringSplitOptions.RemoveEmptyEntries);

        static void Serve()
        {
            var current = listener;
            while (current.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("Warehouse stand-in: " + e.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string[] query = Words(request.QueryString["q"]).ToArray();
            byte[] body;
            string type = "application/json";
            switch (path[0])
            {
                case "suggest":
                    // Words of the samples that start with the last word typed (any, for an empty query).
                    string last = query.LastOrDefault() ?? "";
                    string before = string.Join(" ", query.Take(Math.Max(0, query.Length - 1)));
                    var words = samples.SelectMany(s => s.words).Where(w => w.StartsWith(last) && w.Length > 1).Distinct().Take(8);
                    body = Encoding.UTF8.GetBytes(string.Join("\n", words.Select(w => (before + " " + w).Trim())));
                    type = "text/plain; charset=utf-8";
                    break;

                case "search":
                    // Samples where every word of the query starts a word of the sample.
                    int.TryParse(request.QueryString["page"], out int page);
                    var found = samples.Where(s => query.Length > 0 && query.All(q => s.words.Any(w => w.StartsWith(q))))
                                       .Skip(page * PAGE_SIZE).Take(PAGE_SIZE);
                    body = Encoding.UTF8.GetBytes("{\"models\": [" + string.Join(", ", found.Select(s =>
                        "{\"name\": " + Quote(s.name) + ", \"author\": " + Quote(s.author) +
                        ", \"url\": " + Quote(BaseUrl + "model/" + s.id) + ", \"size\": " + new FileInfo(s.path).Length +
                        ", \"thumbnail\": " + Quote("thumbnail/" + s.id) + "}")) + "]}");
                    break;

                case "model":
                    var sample = samples.Find(s => path.Length > 1 && s.id == path[1]);
                    if (sample == null)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    body = File.ReadAllBytes(sample.path);
                    break;

                case "thumbnail":
                    body = thumbnail_png;
                    type = "image/png";
                    break;

                default:
                    response.StatusCode = 404;
                    return;
            }
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        static string BaseUrl => "http://127.0.0.1:" + Port + "/";

        static string Quote(string s) =>
            "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
