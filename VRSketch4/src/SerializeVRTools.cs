using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using VRSketch4.Deserial;

namespace VRSketch4
{
    /// <summary>
    /// Shows one recorded frame of a user's VR tools under 'parent' (the model): the ghosts of
    /// the headset and hands, and the tool overlays. A frame ("DISP" record) holds, as floats
    /// (Serialization): the recording time, the model's scale, the number of ghosts and each
    /// ghost's position and rotation (headset first, model coordinates), then the overlays, each
    /// as its overlay_id and what its SerializeOverlay wrote, up to the end of the frame.
    /// Overlay prefabs are found by their overlay_id among the prefab fields of the scene's
    /// components.
    /// </summary>
    public class SerializeVRTools
    {
        readonly Transform parent;
        readonly List<Transform> ghosts = new List<Transform>();
        readonly OverlayList overlays;
        Dictionary<int, Overlay> prefabs;

        public SerializeVRTools(Transform parent)
        {
            this.parent = parent;
            overlays = new OverlayList("Recorded VR tools", parent);
        }

        /// <summary>Shows the frame; returns the model's scale at the time of the recording.</summary>
        public float SetRemotePosition(byte[] frame)
        {
            var deser = new BinaryDeserialization(frame);
            deser.NextFloat();      // recording time
            float scale = deser.NextFloat();

            var netconn = SceneLoader.Get<NetworkConn>();
            int count = deser.NextInt();
            for (int i = 0; i < count; i++)
            {
                var ghost_prefab = i == 0 ? netconn.ghostHeadset : netconn.ghostController;
                if (i == ghosts.Count)
                    ghosts.Add(UnityEngine.Object.Instantiate(ghost_prefab, parent).transform);
                var ghost = ghosts[i];
                ghost.localPosition = deser.NextVector3();
                ghost.localRotation = deser.NextQuaternion();
                ghost.localScale = ghost_prefab.transform.localScale / parent.lossyScale.y;
                ghost.gameObject.SetActive(true);
            }
            for (int i = count; i < ghosts.Count; i++)
                ghosts[i].gameObject.SetActive(false);

            overlays.Start();
            while (!deser.AtEnd)
            {
                int id = deser.NextInt();
                if (!Prefabs().TryGetValue(id, out var prefab))
                {
                    // The rest of the frame can't be read without knowing this overlay's layout.
                    Debug.LogWarning("Recorded frame: unknown overlay id " + id);
                    break;
                }
                var ov = overlays.NextOverlay(prefab);
                ov.DeserializeOverlay(deser, prefab.transform.localScale / parent.lossyScale.y);
            }
            overlays.Done();
            return scale;
        }

        public void ShutDown()
        {
            foreach (var ghost in ghosts)
                if (ghost != null)
                    ghost.gameObject.DestroyGameObject();
            ghosts.Clear();
            overlays.Destroy();
        }

        Dictionary<int, Overlay> Prefabs()
        {
            if (prefabs != null)
                return prefabs;
            prefabs = new Dictionary<int, Overlay>();
            foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Overlay).IsAssignableFrom(field.FieldType))
                            Register(field.GetValue(behaviour) as Overlay);
                        else if (typeof(Overlay[]).IsAssignableFrom(field.FieldType) && field.GetValue(behaviour) is Overlay[] array)
                            foreach (var ov in array)
                                Register(ov);
                    }
            return prefabs;
        }

        void Register(Overlay prefab)
        {
            if (prefab != null && prefab.overlay_id != 0 && !prefabs.ContainsKey(prefab.overlay_id))
                prefabs[prefab.overlay_id] = prefab;
        }
    }
}
