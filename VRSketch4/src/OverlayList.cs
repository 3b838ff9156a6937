using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /// <summary>
    /// The overlays of one user of the screen (the tools, the selection, a blinking operation),
    /// rebuilt every frame between Start and Done. They live under their own GameObject, a child
    /// of the model (or of 'parent'), so positions are in model coordinates. An overlay taken
    /// again from the same prefab in the next frame is the same instance; the ones not taken
    /// again are destroyed by Done.
    /// </summary>
    public class OverlayList
    {
        readonly GameObject parent_go;
        readonly Dictionary<Overlay, List<Overlay>> pools = new Dictionary<Overlay, List<Overlay>>();
        readonly Dictionary<Overlay, int> used = new Dictionary<Overlay, int>();
        List<Overlay> current = new List<Overlay>();
        List<Overlay> active = new List<Overlay>();

        public OverlayList(string name, Transform parent = null)
        {
            if (parent == null)
            {
                var model = SceneLoader.Get<Model>();
                if (model != null)
                    parent = model.transform;
            }
            parent_go = new GameObject(name);
            parent_go.transform.SetParent(parent, false);
        }

        public GameObject GetParent()
        {
            return parent_go;
        }

        public void Start()
        {
            current = new List<Overlay>();
            used.Clear();
        }

        public T NextOverlay<T>(T prefab) where T : Overlay
        {
            Debug.Assert(prefab != null);
            if (!pools.TryGetValue(prefab, out var pool))
                pools[prefab] = pool = new List<Overlay>();
            used.TryGetValue(prefab, out int n);

            Overlay ov;
            if (n < pool.Count)
                ov = pool[n];
            else
            {
                ov = Object.Instantiate(prefab, parent_go.transform);
                ov.source_prefab = prefab;
                if (!ov.gameObject.activeSelf)
                    ov.gameObject.SetActive(true);
                ov.InitResources();
                pool.Add(ov);
            }
            used[prefab] = n + 1;
            current.Add(ov);
            return (T)ov;
        }

        /// <summary>
        /// The overlays taken since Start, in order.
        /// </summary>
        public IEnumerable<Overlay> EnumCurrentOverlays()
        {
            return current.ToArray();
        }

        /// <summary>
        /// The overlays shown since the last Done.
        /// </summary>
        public IEnumerable<Overlay> EnumActiveOverlays()
        {
            return active.ToArray();
        }

        /// <summary>
        /// Forgets the overlays taken since Start, so that Done removes them.
        /// </summary>
        public void CancelCurrentOverlays()
        {
            current.Clear();
            used.Clear();
        }

        public void Done()
        {
            foreach (var kv in pools)
            {
                var pool = kv.Value;
                used.TryGetValue(kv.Key, out int n);
                for (int i = pool.Count - 1; i >= n; i--)
                {
                    FreeOverlay(pool[i]);
                    pool.RemoveAt(i);
                }
            }
            active = current;
        }

        public void Destroy()
        {
            foreach (var pool in pools.Values)
                foreach (var ov in pool)
                    FreeOverlay(ov);
            pools.Clear();
            used.Clear();
            current = new List<Overlay>();
            active = current;
            parent_go.DestroyGameObject();
        }

        public void SerializeOverlays(ISerialization ser)
        {
            foreach (var ov in active)
                if (ov)
                    ov.SerializeOverlayWithId(ser);
        }

        static void FreeOverlay(Overlay ov)
        {
            if (!ov)
                return;
            ov.FreeResources();
            ov.gameObject.DestroyGameObject();
        }
    }
}
