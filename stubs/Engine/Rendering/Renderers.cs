// Stand-in for the Unity engine (UnityEngine.Renderer, MeshRenderer, MeshFilter): keeps materials and meshes, draws nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        readonly HashSet<Material> instances = new HashSet<Material>();   // made by this renderer
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set => mats = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading .material gives this renderer its own copy of the shared material, once.
        Material Instance(int i)
        {
            var m = mats[i];
            if (m != null && !instances.Contains(m))
            {
                m = new Material(m) { name = m.name + " (Instance)" };
                mats[i] = m;
                instances.Add(m);
            }
            return m;
        }
        public Material material
        {
            get => mats.Length > 0 ? Instance(0) : null;
            set { sharedMaterial = value; if (value != null) instances.Add(value); }
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < mats.Length; i++)
                    Instance(i);
                return (Material[])mats.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (var m in mats)
                    if (m != null)
                        instances.Add(m);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear();
            else properties.CopyTo(block);
        }

        // The mesh bounds carried to world space, as an axis-aligned box around the 8 corners.
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                var local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds();
                return Physics.WorldAABB(transform.localToWorldMatrix, local);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared, own;

        public Mesh sharedMesh { get => shared; set => shared = value; }

        // Reading .mesh gives this filter its own copy of the shared mesh, once.
        public Mesh mesh
        {
            get
            {
                if (shared == null)
                    shared = own = new Mesh();
                else if (!ReferenceEquals(shared, own))
                    shared = own = shared.CloneMesh();
                return shared;
            }
            set { shared = own = value; }
        }
    }
}
