using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// Searches the model warehouse, a web service at the address of the setting
    /// "warehouse_address":
    ///   GET suggest?q=TEXT         the suggested searches for TEXT, one a line;
    ///   GET search?q=TEXT&amp;page=N   {"models": [{"name", "author", "url", "size", "thumbnail"}...]},
    ///                              'url' being what the host downloads to place the model and
    ///                              'thumbnail' the address (relative to the service) of its picture.
    /// The user's private models come from the host instead ("private_warehouse" and its reply).
    /// Results are kept until ClearTemporaryStorage; answers reach the callers on the main thread,
    /// except QuerySuggestions's.
    /// </summary>
    public static class WarehouseData
    {
        public static string Address => MessageBox.ReadRegistry("warehouse_address", "http://127.0.0.1:17353/");

        public class WarehouseModel
        {
            public string name, author, model_url;
            public long model_size;
            internal string thumbnail_url;
            /// <summary>
            /// The picture's bytes (PNG or JPEG) once they came; then thumbnail_ready_callback is
            /// called, on the main thread.
            /// </summary>
            public byte[] thumbnail_data;
            public Action thumbnail_ready_callback;
        }

        [Serializable]
        class JModel
        {
            public string name, author, url, thumbnail;
            public long size;
        }

        [Serializable]
        class JReply
        {
            public JModel[] models;
        }

        /// <summary>
        /// The pages of models found for one search so far. A page is asked for with QueryNextPage;
        /// 'requested_pages' counts those asked for, 'got_pages' those that came.
        /// </summary>
        public class SearchResult
        {
            public WarehouseModel[] models = new WarehouseModel[0];
            public int requested_pages, got_pages;
            internal string search_text;

            public void QueryNextPage(Action on_page, Action on_error)
            {
                requested_pages++;
                RequestPage(requested_pages - 1, on_page, () =>
                {
                    requested_pages--;
                    on_error?.Invoke();
                });
            }

            protected virtual void RequestPage(int page, Action on_page, Action on_error)
            {
                string url = Address + "search?q=" + Uri.EscapeDataString(search_text) + "&page=" + page;
                Fetch(url, data =>
                {
                    var reply = JsonUtility.FromJson<JReply>(Encoding.UTF8.GetString(data));
                    var base_uri = new Uri(Address);
                    AddPage((reply.models ?? new JModel[0]).Select(m => new WarehouseModel
                    {
                        name = m.name, author = m.author, model_url = m.url, model_size = m.size,
                        thumbnail_url = string.IsNullOrEmpty(m.thumbnail) ? null : new Uri(base_uri, m.thumbnail).ToString(),
                    }).ToArray(), on_page);
                }, error => on_error());
            }

            internal void AddPage(WarehouseModel[] page, Action on_page)
            {
                models = models.Concat(page).ToArray();
                got_pages++;
                foreach (var mdl in page)
                    if (mdl.thumbnail_url != null)
                    {
                        var m = mdl;
                        Fetch(m.thumbnail_url, data =>
                        {
                            m.thumbnail_data = data;
                            m.thumbnail_ready_callback?.Invoke();
                        }, error => Debug.LogWarning("Warehouse thumbnail: " + error));
                    }
                on_page?.Invoke();
            }
        }

        /// <summary>
        /// The private models, which the host lists, one page per request.
        /// </summary>
        public class PrivateSearchResult : SearchResult
        {
            static PrivateSearchResult waiting;
            static Action waiting_on_page;

            [Serializable]
            public class KPrivateWarehouse : KBase
            {
                public string cmd = "private_warehouse";
                public int page;
            }

            protected override void RequestPage(int page, Action on_page, Action on_error)
            {
                var ops = new List<KBase> { new KPrivateWarehouse { page = page } };
                if (!SceneLoader.Get<NetworkConn>().ExecuteOperations(ops))
                {
                    on_error();
                    return;
                }
                waiting = this;
                waiting_on_page = on_page;
            }

            /// <summary>
            /// "private_warehouse_reply": 'names' holds name, author and address of each model in
            /// turn, and 'v' their sizes in bytes.
            /// </summary>
            public static void CommandReply(QCommand command)
            {
                var result = waiting;
                if (result == null)
                    return;
                waiting = null;
                var names = command.names ?? new string[0];
                var page = new List<WarehouseModel>();
                for (int i = 0; i + 2 < names.Length; i += 3)
                    page.Add(new WarehouseModel
                    {
                        name = names[i], author = names[i + 1], model_url = names[i + 2],
                        model_size = (long)command.v.GetValueOrDefault(i / 3),
                    });
                result.AddPage(page.ToArray(), waiting_on_page);
            }
        }

        static readonly Dictionary<(string, bool), SearchResult> results = new Dictionary<(string, bool), SearchResult>();

        public static SearchResult GetSearchResult(string search_text, bool private_models)
        {
            var key = (search_text, private_models);
            if (!results.TryGetValue(key, out var result))
            {
                result = private_models ? new PrivateSearchResult() : new SearchResult();
                result.search_text = search_text;
                results[key] = result;
            }
            return result;
        }

        /// <summary>
        /// Calls 'answer(error, text)' from a worker thread: the suggestions one a line, or the
        /// error's message.
        /// </summary>
        public static void QuerySuggestions(string search_text, Action<bool, string> answer)
        {
            string url = Address + "suggest?q=" + Uri.EscapeDataString(search_text);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string text;
                try
                {
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                        text = client.DownloadString(url);
                }
                catch (WebException e)
                {
                    answer(true, e.Message);
                    return;
                }
                answer(false, text);
            });
        }

        /// <summary>
        /// Forgets all results and pictures fetched so far.
        /// </summary>
        public static void ClearTemporaryStorage()
        {
            results.Clear();
        }

        /// <summary>
        /// Downloads 'url' on a worker thread; 'done' or 'failed' then runs on the main thread.
        /// </summary>
        static void Fetch(string url, Action<byte[]> done, Action<string> failed)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    byte[] data;
                    using (var client = new WebClient())
                        data = client.DownloadData(url);
                    SceneLoader.OneShotEvent(() => done(data));
                }
                catch (WebException e)
                {
                    SceneLoader.OneShotEvent(() => failed(e.Message));
                }
            });
        }
    }
}
