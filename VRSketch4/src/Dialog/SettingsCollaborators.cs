using UnityEngine;
using BaroqueUI;
using VRSketchCloud;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// The collaborators' settings: "rally" (everybody else teleports to where we are) and
    /// auto-rally (a rally with each of our teleports), kept in the settings.
    /// </summary>
    public static class SettingsCollaborators
    {
        const string AUTO_RALLY = "unity_auto_rally";
        static bool? auto_rally;

        public static bool AutoRally
        {
            get
            {
                if (auto_rally == null)
                    auto_rally = MessageBox.ReadRegistry(AUTO_RALLY, "0") == "1";
                return auto_rally.Value;
            }
        }

        public static void ToggleAutoRally()
        {
            auto_rally = !AutoRally;
            MessageBox.WriteRegistry(AUTO_RALLY, auto_rally.Value ? "1" : "0");
        }

        /// <summary>
        /// Sends the other players to 'model_point' (a point of the model, brought under their
        /// head), by default the point of the model under our head.
        /// </summary>
        public static void RallyToMe(Vector3? model_point = null)
        {
            if (!SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out IMultiPlayerNetworking mpnet))
                return;
            if (model_point == null)
            {
                Vector3 head = Baroque.GetHeadTransform().position;
                head.y = 0;
                model_point = SceneLoader.Get<Model>().transform.InverseTransformPoint(head);
            }
            mpnet.GetMultiPlayer().SendRally(model_point.Value);
        }
    }
}
