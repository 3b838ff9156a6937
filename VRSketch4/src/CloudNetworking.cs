using System;
using System.Collections.Generic;
using System.Net.Sockets;
using UnityEngine;
using VRSketch4;

namespace VRSketchCloud
{
    /// <summary>
    /// Viewing a model kept on the cloud server (not part of this program; its address is
    /// MultiPlayerNetworking.ServerAddress). Made from NetworkConn's cloudNetworkingPrefab for
    /// each model: asks the server for the model at 'url' and hands the stream to NetworkConn,
    /// which reads it like the Plug's. The other viewers of the same model come through a second
    /// connection, a MultiPlayerNetworking read here. The model is not edited from here: the
    /// operations that are allowed go through CloudExecuteOperations.
    /// </summary>
    public class CloudNetworking : MonoBehaviour, IMultiPlayerNetworking
    {
        bool disconnected = true;
        MultiPlayerNetworking viewers;
        ViewersConnection viewers_conn;

        class ViewersConnection : GenericThreadConnection
        {
            public ViewersConnection(IBinaryConnection binary_conn)
            {
                Start(binary_conn);
            }

            protected override void LogOutboundPacket(string s) { }
        }

        public static bool IsValidRemoteModel(string base_url, string url)
        {
            string prefix = base_url.TrimEnd('/') + "/";
            return url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && url.Length > prefix.Length;
        }

        public void LoadRemoteModel(string base_url, string url)
        {
            string address = MultiPlayerNetworking.ServerAddress;
            VRSketch4.BkgndThread.Start(() =>
            {
                Socket socket = MultiPlayerNetworking.Th_Connect(address, "load_remote_model", url);
                SceneLoader.OneShotEvent(() => ModelStream(socket));
                if (socket == null)
                    return;
                var session = MultiPlayerNetworking.Th_Join(address, "join_viewers", url);
                if (session != null)
                    SceneLoader.OneShotEvent(() => JoinViewers(session));
            });
        }

        void ModelStream(Socket socket)
        {
            if (this == null)    // another model was asked for meanwhile
            {
                socket?.Close();
                return;
            }
            if (socket == null)
            {
                NetworkConn.ReportGenericNetworkError();
                gameObject.DestroyGameObject();
                return;
            }
            disconnected = false;
            SceneLoader.Get<NetworkConn>().AcceptedCloudConnection(new SocketBinaryConnection(socket), this,
                                                                   early_message_mode: true);
        }

        void JoinViewers(MultiPlayerNetworking session)
        {
            if (this == null || disconnected)
            {
                session.Shutdown();
                return;
            }
            viewers = session;
            viewers.CreateMultiPlayer();
            viewers_conn = new ViewersConnection(viewers);
            viewers.conn = viewers_conn;
        }

        void Update()
        {
            QCommand cmd;
            while (viewers_conn != null && (cmd = viewers_conn.GetCommand()) != null)
            {
                if (string.IsNullOrEmpty(cmd.cmd))
                    viewers.ReceiveRemotePlayerPosition(cmd._rawdata);
                else if (cmd.cmd == "disconnected")
                    CloseViewers();
            }
        }

        void CloseViewers()
        {
            if (viewers_conn != null)
                viewers_conn.Shutdown();    // also removes the MultiPlayer
            viewers_conn = null;
            viewers = null;
        }

        public bool IsDisconnected() => disconnected;

        public void Shutdown()
        {
            disconnected = true;
            CloseViewers();
        }

        void OnDestroy()
        {
            Shutdown();
        }

        public void SendPositionUpdate()
        {
            if (viewers != null)
                viewers.SendPositionUpdate(viewers_conn);
        }

        public void CloudExecuteOperations(List<object> operations)
        {
            var netconn = SceneLoader.Get<NetworkConn>();
            foreach (KBase op in operations)
                netconn.ExecuteDirectOperation(op);
        }

        public MultiPlayer GetMultiPlayer() => viewers?.GetMultiPlayer();

        public void UpdateSharedData(string key, double[] values)
        {
            viewers?.UpdateSharedData(key, values);
        }
    }
}
