using UnityEngine;
using VRSketch4;

namespace VRSketchCloud
{
    /// <summary>
    /// The splash screen's collaboration note: joins the multi-edit session of a code (here the
    /// one in the Plug's "load_remote_model multiedit:CODE"). The session server then streams the
    /// shared model like the Plug does, and carries the other players (MultiPlayerNetworking).
    /// </summary>
    public class CollabCode : MonoBehaviour
    {
        public void SendCodeFromNetworkConn(string code)
        {
            string address = MultiPlayerNetworking.ServerAddress;
            VRSketch4.BkgndThread.Start(() =>
            {
                var session = MultiPlayerNetworking.Th_Join(address, "multiedit", code);
                SceneLoader.OneShotEvent(() => Joined(session, address));
            });
        }

        static void Joined(MultiPlayerNetworking session, string address)
        {
            var netconn = SceneLoader.Get<NetworkConn>();
            if (session == null)
            {
                netconn.ShowMessageBox("Not connected", true,
                    "No collaboration server answered at " + address);
                return;
            }
            session.CreateMultiPlayer();
            netconn.AcceptedCloudConnection(session, null, early_message_mode: true);
        }
    }
}
