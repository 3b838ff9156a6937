// Stand-in for the Unity engine (UnityEngine.Material, Shader, MaterialPropertyBlock, ComputeShader): keeps what is set, draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> by_name = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        internal readonly List<string> passes = new List<string>();

        Shader(string name) { this.name = name; }

        // Never null: a shader of that name is made on first request.
        public static Shader Find(string name)
        {
            lock (by_name)
            {
                // Unity's Shader.Find gives null for a name with no shader; here an unknown name,
                // or null, gets a new empty shader stored under that key.
                if (!by_name.TryGetValue(name ?? "", out var s) || s == null)
                    by_name[name ?? ""] = s = new Shader(name);
                return s;
            }
        }

        // Stable, non-zero id per name.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                    ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        /// <summary>
        /// Fixed at 2000 in this stub, unlike Unity, which reads the queue from the shader's tags.
        /// </summary>
        public int renderQueue => 2000;

        static void SetGlobal(int id, object v) { lock (globals) globals[id] = v; }

        public static void SetGlobalInt(int nameID, int value) => SetGlobal(nameID, (float)value);
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => SetGlobal(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobal(PropertyToID(name), value);
    }

    public class Material : Object
    {
        Dictionary<int, object> props = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();
        int render_queue = -1;
        static readonly int id_color = Shader.PropertyToID("_Color"), id_main_tex = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { name = source.name; CopyFrom(source, true); }

        public Shader shader { get; set; }
        public int renderQueue
        {
            get => render_queue >= 0 ? render_queue : (shader != null ? shader.renderQueue : 2000);
            set => render_queue = value;
        }
        public Color color { get => GetColor(id_color); set => SetColor(id_color, value); }
        public Texture mainTexture { get => GetTexture(id_main_tex); set => SetTexture(id_main_tex, value); }

        void CopyFrom(Material m, bool with_shader)
        {
            if (with_shader)
                shader = m.shader;
            props = new Dictionary<int, object>(m.props);
            keywords = new HashSet<string>(m.keywords);
            render_queue = m.render_queue;
        }

        // Every stand-in shader has a colour and a main texture; other properties exist once set.
        public bool HasProperty(int nameID) => nameID == id_color || nameID == id_main_tex || props.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        T Get<T>(int id, T dflt) => props.TryGetValue(id, out var v) && v is T t ? t : dflt;

        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Get(nameID, nameID == id_color ? Color.white : new Color());
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetBuffer(int nameID, ComputeBuffer value) => props[nameID] = value;
        public void SetBuffer(int nameID, GraphicsBuffer value) => props[nameID] = value;

        // Passes are known by name: each new name gets the next index, so a pass is never missing.
        public int FindPass(string passName)
        {
            if (shader == null)
                return -1;
            lock (shader.passes)
            {
                int i = shader.passes.IndexOf(passName);
                // Unity gives -1 for a pass name the shader lacks; here the name is appended to
                // the shader's list instead.
                if (i < 0)
                {
                    shader.passes.Add(passName);
                    i = shader.passes.Count - 1;
                }
                return i;
            }
        }
        /// <summary>
        /// Always true and binds nothing in this stub, unlike Unity, which activates the pass and
        /// can return false when it cannot be used.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();

        public void Clear() => props.Clear();

        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props[nameID] = (float)value;
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVectorArray(int nameID, Vector4[] values) => props[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, List<Vector4> values) => props[nameID] = values.ToArray();
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetBuffer(int nameID, ComputeBuffer value) => props[nameID] = value;
        public void SetBuffer(int nameID, GraphicsBuffer value) => props[nameID] = value;
        public void SetConstantBuffer(int nameID, ComputeBuffer value, int offset, int size) => props[nameID] = value;
        public void SetConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) => props[nameID] = value;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.props.Clear();
            foreach (var kv in props)
                other.props[kv.Key] = kv.Value;
        }
    }

    public sealed class ComputeShader : Object
    {
        readonly List<string> kernels = new List<string>();
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        // The engine loads these as assets; here the scene code may create one directly.
        public ComputeShader() { }

        public int FindKernel(string name)
        {
            int i = kernels.IndexOf(name);
            // Unity throws for a kernel name the shader does not contain; here the name is added
            // and gets the next index.
            if (i < 0)
            {
                kernels.Add(name);
                i = kernels.Count - 1;
            }
            return i;
        }
        /// <summary>
        /// Fixed at 64, 1, 1 in this stub, unlike Unity, which reports the kernel's declared thread
        /// group size.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z) { x = 64; y = 1; z = 1; }
        /// <summary>
        /// The kernel index is ignored here, so a buffer is shared by every kernel, unlike Unity,
        /// which binds it to the given kernel only.
        /// </summary>
        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => values[nameID] = buffer;
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => values[nameID] = buffer;
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => values[Shader.PropertyToID(name)] = buffer;
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => values[Shader.PropertyToID(name)] = buffer;
        public void SetInt(int nameID, int val) => values[nameID] = val;
        public void SetInt(string name, int val) => values[Shader.PropertyToID(name)] = val;
        /// <summary>
        /// An empty body in this stub, unlike Unity, which runs the kernel on the GPU.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}

namespace UnityEngine.Rendering
{
    public readonly struct GlobalKeyword
    {
        public readonly string name;
        public GlobalKeyword(string name) { this.name = name; }
        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
        public override string ToString() => name;
    }
}
