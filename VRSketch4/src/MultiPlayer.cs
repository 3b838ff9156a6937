/*
 * Carries session messages between players and shows the other players. Outgoing messages start in
 * Begin with the header [our client id][kind]; EncodePose, SendSharedData and SendRally then add
 * their payload, and every one but EncodePose hands its bytes to net.Send. Receive reads the
 * header in the same order, drops our own messages and branches on the kind. The players
 * dictionary, keyed by sender id, holds each player's ghost transforms. Update removes players
 * that have been silent too long and applies again the shared values whose handler asked for a
 * retry. Setup must run before any send or receive, because both use net.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BaroqueUI;
using VRSketch4;
using VRSketch4.Dialog;

namespace VRSketchCloud
{
    /// <summary>
    /// True while our voice goes to the connected people (a session with its microphone on); the
    /// voice-note recorder refuses to record then.
    /// </summary>
    public static class DSoundNetwork
    {
        /// <summary>
        /// Written here on enable, on disable, and when IsSendingVoiceData is set while this
        /// component is active and enabled.
        /// </summary>
        public static bool dsoundnetwork_active;
    }

    /// <summary>
    /// The other players of a session (one per MultiPlayerNetworking, made from NetworkConn's
    /// multiPlayerPrefab). What goes between players is relayed by the session server as raw data,
    /// [int sender][byte kind] then: POSE, our head and hands in model coordinates, shown as ghosts
    /// (NetworkConn's ghostHeadset and ghostController); SHARED, a session value (key, doubles);
    /// RALLY, a point of the model that everybody else teleports to.
    /// </summary>
    public class MultiPlayer : MonoBehaviour
    {
        /// <summary>
        /// The byte after the sender id. Receive ignores any other value.
        /// </summary>
        const byte POSE = 0, SHARED = 1, RALLY = 2;
        /// <summary>
        /// Seconds without a POSE after which Update destroys that player's ghosts and forgets the
        /// player.
        /// </summary>
        const float PLAYER_TIMEOUT = 10;
        const double GOLDEN_ANGLE = 2.39996322972865332;

        /// <summary>
        /// The ghosts follow the order of the transforms in a POSE: index 0 is made from
        /// ghostHeadset and the rest from ghostController.
        /// </summary>
        class RemotePlayer
        {
            public readonly List<Transform> ghosts = new List<Transform>();   // head, then hands
            /// <summary>
            /// The Time.time of this player's last POSE, compared by Update against PLAYER_TIMEOUT.
            /// </summary>
            public float last_seen;
        }

        MultiPlayerNetworking net;
        readonly Dictionary<int, RemotePlayer> players = new Dictionary<int, RemotePlayer>();
        /// <summary>
        /// Shared values whose handler set retry. Update applies them again every frame until the
        /// handler accepts them; a newer value for the same key replaces the older one.
        /// </summary>
        readonly Dictionary<string, double[]> retry_shared = new Dictionary<string, double[]>();
        /// <summary>
        /// The wanted voice state, kept while the component is disabled so that OnEnable can
        /// publish it again.
        /// </summary>
        bool sending_voice = true;

        public bool IsSendingVoiceData
        {
            get => sending_voice;
            set
            {
                sending_voice = value;
                // While the component is disabled the value is only stored. OnDisable clears the
                // global flag, so a disabled MultiPlayer never leaves it set.
                if (isActiveAndEnabled)
                    DSoundNetwork.dsoundnetwork_active = value;
            }
        }

        /// <summary>
        /// Must be called before the first send or receive, since net supplies SelfClientId and
        /// Send.
        /// </summary>
        internal void Setup(MultiPlayerNetworking net)
        {
            this.net = net;
        }

        void OnEnable()
        {
            DSoundNetwork.dsoundnetwork_active = sending_voice;
        }

        void OnDisable()
        {
            DSoundNetwork.dsoundnetwork_active = false;
        }

        /// <summary>
        /// A number that differs between the players (from our client id); must_retry tells that
        /// other players are here, so that what it spreads apart could otherwise collide.
        /// </summary>
        public double ComputeNumberMaybeUniqueAmongPlayers(out bool must_retry)
        {
            // True as soon as any remote player has sent a pose, even if its id differs. It is
            // false only while we are alone.
            must_retry = players.Count > 0;
            // For example, client id 0 gives GOLDEN_ANGLE (2.39996...) and client id 3 gives 4 ×
            // GOLDEN_ANGLE (9.59985...).
            return (net.SelfClientId + 1) * GOLDEN_ANGLE;
        }

        /// <summary>
        /// The sender id is written as 4 bytes and the kind as 1 byte; Receive reads them back with
        /// ReadInt32 and then ReadByte.
        /// </summary>
        BinaryWriter Begin(byte kind)
        {
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write(net.SelfClientId);
            writer.Write(kind);
            return writer;
        }

        /// <summary>
        /// ToArray copies the whole stream whatever its current position, so the header is always
        /// included.
        /// </summary>
        static byte[] Bytes(BinaryWriter writer) => ((MemoryStream)writer.BaseStream).ToArray();

        internal byte[] EncodePose()
        {
            Transform model = SceneLoader.Get<Model>().transform;
            // The head always comes first. A controller is added only while it tracks with some
            // confidence, so the count varies from one pose to the next, and the receiver hides
            // the ghosts beyond it.
            var tracked = new List<Transform> { Baroque.GetHeadTransform() };
            foreach (var ctrl in Baroque.GetControllers())
                if (ctrl.isTrackingWithSomeConfidence)
                    tracked.Add(ctrl.transform);
            var writer = Begin(POSE);
            // The count byte is followed by 8 floats per transform. With a head and two hands that
            // is 5 header bytes + 1 + 3 × 32 = 102 bytes.
            writer.Write((byte)tracked.Count);
            foreach (var t in tracked)
            {
                // Model-relative values make the pose independent of where each player has placed
                // and scaled the model.
                Vector3 p = model.InverseTransformPoint(t.position);
                Quaternion q = Quaternion.Inverse(model.rotation) * t.rotation;
                // The last float is what the receiver uses as the ghost's local scale under its
                // own model. With the sender's model at scale 2 it is 0.5, so under a receiver's
                // model also at scale 2 the ghost has world scale 1.
                foreach (float f in new[] { p.x, p.y, p.z, q.x, q.y, q.z, q.w, 1 / model.lossyScale.y })
                    writer.Write(f);
            }
            return Bytes(writer);
        }

        internal void SendSharedData(string key, double[] values)
        {
            // The key is a length-prefixed string, then an Int32 count, then the doubles, in the
            // order ApplySharedData's case in Receive reads them.
            var writer = Begin(SHARED);
            writer.Write(key);
            writer.Write(values.Length);
            foreach (double v in values)
                writer.Write(v);
            // position: false marks this as not a position packet, unlike the poses sent by
            // SendPositionUpdate.
            net.Send(Bytes(writer), position: false);
        }

        internal void SendRally(Vector3 model_point)
        {
            var writer = Begin(RALLY);
            // Three floats, which the RALLY case reads back with ReadSingle.
            writer.Write(model_point.x);
            writer.Write(model_point.y);
            writer.Write(model_point.z);
            net.Send(Bytes(writer), position: false);
        }

        internal void Receive(byte[] rawdata)
        {
            var reader = new BinaryReader(new MemoryStream(rawdata));
            int sender = reader.ReadInt32();
            // Messages that carry our own id are dropped, so our own pose never makes a ghost and
            // our own rally never moves us.
            if (sender == net.SelfClientId)
                return;
            switch (reader.ReadByte())
            {
                case POSE:
                    ReceivePose(sender, reader);
                    break;
                case SHARED:
                    string key = reader.ReadString();
                    // The array length comes from the message itself.
                    var values = new double[reader.ReadInt32()];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.ReadDouble();
                    ApplySharedData(key, values);
                    break;
                case RALLY:
                    var target = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // A step, not a regular teleport: it is never rallied on in turn.
                    new Model.TeleportingStep
                    {
                        model_offset = Model.TeleportingRegular.ComputeCameraPositionDelta(target),
                    }.Start();
                    break;
            }
        }

        void ReceivePose(int sender, BinaryReader reader)
        {
            // A player is created on its first POSE only. A sender that has sent only SHARED or
            // RALLY messages has no entry and does not count for must_retry.
            if (!players.TryGetValue(sender, out var player))
                players[sender] = player = new RemotePlayer();
            player.last_seen = Time.time;
            var netconn = SceneLoader.Get<NetworkConn>();
            Transform model = SceneLoader.Get<Model>().transform;
            int count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                // Ghosts are created one at a time, when the index reaches the list's end, and
                // reused after that. Index 0 gets the headset prefab and the others get the
                // controller prefab, all parented to the model.
                if (i == player.ghosts.Count)
                    player.ghosts.Add(Instantiate(i == 0 ? netconn.ghostHeadset : netconn.ghostController,
                                                  model).transform);
                Transform ghost = player.ghosts[i];
                ghost.localPosition = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                ghost.localRotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
                                                     reader.ReadSingle(), reader.ReadSingle());
                // A uniform scale taken from the eighth float, which replaces the prefab's own
                // scale.
                ghost.localScale = Vector3.one * reader.ReadSingle();
                ghost.gameObject.SetActive(true);
            }
            // a hand that is not tracked any more
            for (int i = count; i < player.ghosts.Count; i++)
                player.ghosts[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Only the sun_direction handler can set retry. CloudNote keys and unknown keys leave
        /// retry false, so any pending retry for them is dropped.
        /// </summary>
        void ApplySharedData(string key, double[] values)
        {
            bool retry = false;
            if (key == "sun_direction")
                T_PickSunDirection.SetSharedSunDirection(values, out retry);
            else if (key.StartsWith(CloudNote.SHARED_KEY))
                CloudNote.ReceiveSharedNote(key, values);
            if (retry)
                retry_shared[key] = values;
            else
                retry_shared.Remove(key);
        }

        void Update()
        {
            // The loop iterates over a copy, because removing from a Dictionary while enumerating
            // it throws.
            foreach (var kv in new List<KeyValuePair<int, RemotePlayer>>(players))
            {
                // For example, a player last seen at 3.0 s is removed on the first frame after
                // 13.0 s.
                if (Time.time - kv.Value.last_seen > PLAYER_TIMEOUT)
                {
                    DestroyGhosts(kv.Value);
                    players.Remove(kv.Key);
                }
            }
            // A copy again, because ApplySharedData removes or overwrites entries of retry_shared.
            foreach (var kv in new List<KeyValuePair<string, double[]>>(retry_shared))
                ApplySharedData(kv.Key, kv.Value);
        }

        /// <summary>
        /// The ghosts are parented to the model and not to this object, so they have to be
        /// destroyed explicitly.
        /// </summary>
        void OnDestroy()
        {
            foreach (var player in players.Values)
                DestroyGhosts(player);
        }

        static void DestroyGhosts(RemotePlayer player)
        {
            foreach (var ghost in player.ghosts)
                if (ghost != null)
                    ghost.gameObject.DestroyGameObject();
        }
    }
}
