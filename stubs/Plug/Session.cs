// Stand-in for the session server (the cloud server of collaboration and cloud viewing, a game's
// server that is not rebuilt): `--serve HOST:PORT` makes the Plug serve sessions on that address
// (the front-end's setting "unity_cloud_server") instead of connecting to the front-end. Every
// NAME or CODE gets the model file of the command line. A connection starts with one request
// {"cmd", "name"}, ended by a NUL byte:
//   load_remote_model NAME  the model's load sequence as the Plug sends it, then the Plug's answers;
//   multiedit CODE          {"cmd":"client_id","id":N} (a new N per client), then as load_remote_model;
//   join_viewers NAME       {"cmd":"client_id","id":N}.
// The raw data of each `session` command is relayed to the other clients of the same NAME/CODE as
// a command with an empty cmd; `point_cloud_read {basepath, relname}` is answered with
// `point_cloud_data` (names = [basepath, relname], raw = the file of the model's point-cloud folder).
// The host's part: `--remote NAME` makes the Plug send `load_remote_model {name}` once the front-end
// has loaded the Plug's model, at its first `pos` (for a URL, first `setconfig cloud_server` with the
// URL's folder as the cloud's base URL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Plug
{
    static partial class Program
    {
        [ThreadStatic] static string serve, remote;
        [ThreadStatic] static NetworkStream session_client;    // the connection of a session server's thread
        static List<(JObject, byte[])> load;
        static ModelEncoder served;
        static readonly Dictionary<string, List<NetworkStream>> sessions = new Dictionary<string, List<NetworkStream>>();
        static int clients;

        static bool SessionOption(string[] args, ref int i)
        {
            if (args[i] == "--serve" && i + 1 < args.Length) serve = args[++i];
            else if (args[i] == "--remote" && i + 1 < args.Length) remote = args[++i];
            else return false;
            return true;
        }

        /// <summary>Serves sessions on the --serve address, each connection on its own thread.</summary>
        static int Serve(List<(JObject, byte[])> messages)
        {
            (load, served) = (messages, encoder);
            int colon = serve.LastIndexOf(':');
            var address = Dns.GetHostAddresses(serve.Substring(0, colon)).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            var listener = new TcpListener(address, int.Parse(serve.Substring(colon + 1)));
            listener.Start();
            Console.WriteLine($"serving sessions on {serve}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    (session_client, encoder) = (client.GetStream(), served);
                    try { ReadLoop(new ManualResetEvent(false)); }
                    catch (IOException) { Console.WriteLine("disconnected"); }
                    lock (sessions)
                        foreach (var members in sessions.Values)
                            members.Remove(session_client);
                    client.Close();
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>The session server's answers to a request, a `session` command and `point_cloud_read`.</summary>
        static void SessionAnswer(string cmd, JObject msg, byte[] raw)
        {
            if (cmd == "multiedit" || cmd == "join_viewers")
            {
                lock (sessions)
                {
                    if (!sessions.TryGetValue((string)msg["name"], out var members))
                        sessions[(string)msg["name"]] = members = new List<NetworkStream>();
                    members.Add(session_client);
                }
                Send(new JObject { ["cmd"] = "client_id", ["id"] = Interlocked.Increment(ref clients) });
            }
            if (cmd == "multiedit" || cmd == "load_remote_model")
            {
                foreach (var (json, data) in load)
                    Send(json, data);
                HostAfterLoad();
            }
            else if (cmd == "session")
            {
                var own = session_client;
                List<NetworkStream> others;
                lock (sessions)
                    others = sessions.Values.Where(m => m.Contains(own)).SelectMany(m => m).Where(s => s != own).ToList();
                foreach (var other in others)
                {
                    session_client = other;
                    try { Send(new JObject { ["cmd"] = "" }, raw); }
                    catch (IOException) { }     // that client has gone
                }
                session_client = own;
            }
            else if (cmd == "point_cloud_read")
            {
                var cloud = Path.Combine(encoder.dir, (string)encoder.model["point_cloud"]["folder"], (string)msg["relname"]);
                Send(new JObject { ["cmd"] = "point_cloud_data", ["names"] = new JArray(msg["basepath"], msg["relname"]) },
                     File.Exists(cloud) ? File.ReadAllBytes(cloud) : new byte[0]);
            }
        }

        /// <summary>The host's part (--remote): asks the front-end, once, to load the session's or the cloud's model.</summary>
        static void SendRemoteModel()
        {
            if (remote == null)
                return;
            string name = remote;
            remote = null;
            if (!name.StartsWith("multiedit:"))
                Send(new JObject { ["cmd"] = "setconfig", ["name"] = "cloud_server", ["names"] = new JArray(name.Substring(0, name.LastIndexOf('/'))) });
            Send(new JObject { ["cmd"] = "load_remote_model", ["name"] = name });
        }
    }
}
