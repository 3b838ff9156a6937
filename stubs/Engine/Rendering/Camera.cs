// Stand-in for the Unity engine (UnityEngine.Camera, Light, RenderSettings, Graphics, GL): real camera geometry, nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> registry = new List<Camera>();
        readonly Dictionary<CameraEvent, List<CommandBuffer>> cmdbufs = new Dictionary<CameraEvent, List<CommandBuffer>>();
        float aspect_set = -1f;

        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        static bool hooked;

        public Camera()
        {
            Register();
            if (!hooked)
            {
                hooked = true;
                EngineLoop.render += RenderFrame;
            }
        }
        void Awake() => Register();
        void OnDestroy() { lock (registry) registry.Remove(this); }
        void Register() { lock (registry) if (!registry.Contains(this)) registry.Add(this); }

        // Enabled cameras on active objects, by depth.
        public static Camera[] allCameras
        {
            get
            {
                lock (registry)
                {
                    registry.RemoveAll(c => c == null);
                    return registry.Where(c => c.enabled && c.gameObject.activeInHierarchy)
                                   .OrderBy(c => c.depth).ToArray();
                }
            }
        }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                lock (registry)
                    return registry.FirstOrDefault(c => c != null && c.enabled && c.gameObject.activeInHierarchy &&
                                                        c.gameObject.tag == "MainCamera");
            }
        }
        public static Camera current { get; private set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public bool useOcclusionCulling { get; set; } = true;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Without a target texture the size is fixed at 1920 by 1080 in this stub, unlike Unity,
        /// which takes it from the camera's pixel rect on the screen.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : 1920;
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;
        public float aspect { get => aspect_set > 0f ? aspect_set : (float)pixelWidth / pixelHeight; set => aspect_set = value; }

        /// <summary>
        /// An empty body in this stub, unlike Unity, where it renders the camera into its target at
        /// once.
        /// </summary>
        public void Render() { }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!cmdbufs.TryGetValue(evt, out var list))
                cmdbufs[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (cmdbufs.TryGetValue(evt, out var list))
                list.Remove(buffer);
        }

        // The engine's render step for one frame, run by the frame loop (EngineLoop.render): each
        // camera, by depth, gets the culling and rendering callbacks and messages; nothing is drawn.
        internal static void RenderFrame()
        {
            foreach (var cam in allCameras)
            {
                if (cam == null || !cam.enabled)
                    continue;
                current = cam;
                onPreCull?.Invoke(cam);
                cam.gameObject.SendMessage("OnPreCull", null, SendMessageOptions.DontRequireReceiver);
                onPreRender?.Invoke(cam);
                cam.gameObject.SendMessage("OnPreRender", null, SendMessageOptions.DontRequireReceiver);
                onPostRender?.Invoke(cam);
                cam.gameObject.SendMessage("OnPostRender", null, SendMessageOptions.DontRequireReceiver);
            }
            current = null;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static Material skybox { get; set; }
    }

    /// <summary>
    /// Every method here has an empty body in this stub, unlike Unity, where they copy texture
    /// contents or queue meshes for drawing.
    /// </summary>
    public static class Graphics
    {
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null,
            int submeshIndex = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On,
            bool receiveShadows = true) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount,
            int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, GraphicsBuffer indexBuffer,
            int indexCount, int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0) { }
    }

    /// <summary>
    /// All calls are empty in this stub, unlike Unity, where they set matrices and issue
    /// immediate-mode drawing.
    /// </summary>
    public static class GL
    {
        public const int LINES = 1, LINE_STRIP = 2, TRIANGLES = 4, TRIANGLE_STRIP = 5, QUADS = 7;

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }
}
