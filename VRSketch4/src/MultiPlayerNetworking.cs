using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using VRSketch4;

namespace VRSketchCloud
{
    /// <summary>
    /// A session shared with other players, viewing a cloud model (CloudNetworking) or editing
    /// together (MultiPlayerNetworking).
    /// </summary>
    public interface IMultiPlayerNetworking
    {
        /// <summary>The other players and what is shared with them; null while no session server
        /// answered.</summary>
        MultiPlayer GetMultiPlayer();

        /// <summary>Sets the session's value 'key' (e.g. "sun_direction") for every player.</summary>
        void UpdateSharedData(string key, double[] values);
    }

    /// <summary>
    /// A connection to the session server (the cloud server, which is not part of this program).
    /// It carries a command stream like the Plug's and, as commands with an empty 'cmd', what the
    /// server relays between players (see MultiPlayer). Every request starts with one JSON command
    /// {"cmd", "name"} ended by a NUL byte; a join is answered by {"cmd": "client_id", "id"}.
    /// The server's address is the setting "unity_cloud_server" (host:port, this machine by default).
    /// </summary>
    public class MultiPlayerNetworking : IBinaryConnection, IMultiPlayerNetworking
    {
        readonly Socket socket;
        MultiPlayer multi_player;
        internal GenericThreadConnection conn;    // the connection reading this session, for sending
        BaroqueUI.Timed.Time next_position;

        public int SelfClientId { get; }

        MultiPlayerNetworking(Socket socket, int self_client_id)
        {
            this.socket = socket;
            SelfClientId = self_client_id;
        }

        internal static string ServerAddress => MessageBox.ReadRegistry("unity_cloud_server", "127.0.0.1:17354");

        /// <summary>Connects to the server at 'address' and sends the request; null if no server
        /// answers.</summary>
        internal static Socket Th_Connect(string address, string cmd, string name)
        {
            int colon = address.LastIndexOf(':');
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                var connecting = socket.BeginConnect(address.Substring(0, colon),
                                                     int.Parse(address.Substring(colon + 1)), null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(5000))
                    throw new SocketException((int)SocketError.TimedOut);
                socket.EndConnect(connecting);
                var request = JsonUtility.ToJson(new KRequest { cmd = cmd, name = name }) + "\0";
                socket.Send(Encoding.UTF8.GetBytes(request));
                return socket;
            }
            catch (SocketException e)
            {
                Debug.LogWarning("No session server at " + address + ": " + e.Message);
                socket.Close();
                return null;
            }
        }

        /// <summary>Joins the session 'name'; null if no server answers within 5 seconds.</summary>
        internal static MultiPlayerNetworking Th_Join(string address, string cmd, string name)
        {
            var socket = Th_Connect(address, cmd, name);
            if (socket == null)
                return null;
            var reply = new List<byte>();
            var one = new byte[1];
            bool complete = false;
            socket.ReceiveTimeout = 5000;
            try
            {
                while (!complete && socket.Receive(one) == 1)
                {
                    if (one[0] == 0)
                        complete = true;
                    else
                        reply.Add(one[0]);
                }
            }
            catch (SocketException) { }
            socket.ReceiveTimeout = 0;
            var answer = new QCommand();
            if (complete)
                JsonUtility.FromJsonOverwrite(Encoding.UTF8.GetString(reply.ToArray()), answer);
            if (answer.cmd != "client_id")
            {
                Debug.LogWarning("The session server at " + address + " did not answer '" + cmd + "'");
                socket.Close();
                return null;
            }
            return new MultiPlayerNetworking(socket, answer.id);
        }

        /// <summary>Makes the other players' MultiPlayer from NetworkConn's prefab (main thread).</summary>
        internal void CreateMultiPlayer()
        {
            multi_player = UnityEngine.Object.Instantiate(SceneLoader.Get<NetworkConn>().multiPlayerPrefab);
            multi_player.Setup(this);
        }

        public MultiPlayer GetMultiPlayer() => multi_player;

        public void UpdateSharedData(string key, double[] values)
        {
            if (multi_player != null)
                multi_player.SendSharedData(key, values);
        }

        /// <summary>Sends our head and hands to the other players, 10 times per second.</summary>
        internal void SendPositionUpdate(GenericThreadConnection conn)
        {
            this.conn = conn;
            if (multi_player == null || BaroqueUI.Timed.time < next_position)
                return;
            next_position = BaroqueUI.Timed.time + 0.1f;
            Send(multi_player.EncodePose(), position: true);
        }

        public void ReceiveRemotePlayerPosition(byte[] rawdata)
        {
            if (multi_player != null)
                multi_player.Receive(rawdata);
        }

        internal void Send(byte[] rawdata, bool position)
        {
            conn?.SendObj(new KSessionData { rawlength = rawdata.Length, rawdata = rawdata, position = position });
        }

        public int Receive(byte[] buffer, int start, int stop)
        {
            try
            {
                return socket.Receive(buffer, start, stop - start, SocketFlags.None);
            }
            catch (SocketException)
            {
                return -1;
            }
        }

        public void SendAll(byte[] data)
        {
            socket.Send(data);
        }

        public void Shutdown()
        {
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException) { }
            if (multi_player != null)
                multi_player.gameObject.DestroyGameObject();
            multi_player = null;
        }

        [Serializable]
        class KRequest : KBase
        {
            public string cmd;
            public string name;
        }

        /// <summary>Data for the other players, relayed by the server as {"rawlength"} + the raw
        /// bytes.</summary>
        [Serializable]
        class KSessionData : KBase
        {
            public string cmd = "session";
            public int rawlength;
            internal byte[] rawdata;
            internal bool position;

            public override byte[] GetRawData() => rawdata;
            public override bool FollowedByFeedbackFlush => false;
            public override bool LogOutboundPacket => false;
            public override bool IsPositionPacket => position;
        }
    }
}
