// Stand-in for the Unity engine (ComputeBuffer, GraphicsBuffer, UnityEngine.Rendering.CommandBuffer and render-target types): buffers keep their data, command buffers record nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    // Data kept as bytes; start indices and counts are in elements of the managed array, as in the engine.
    public abstract class GpuBufferData : IDisposable
    {
        byte[] data;
        public int count { get; }
        public int stride { get; }

        protected GpuBufferData(int count, int stride)
        {
            this.count = count; this.stride = stride;
            data = new byte[(long)count * stride];
        }

        public bool IsValid() => data != null;
        public void Release() => data = null;
        public void Dispose() => Release();

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int bufferStartIndex, int count) where T : struct
            => SetData(data.ToArray(), managedBufferStartIndex, bufferStartIndex, count);
        public void SetData(Array src, int managedBufferStartIndex, int bufferStartIndex, int count)
        {
            int es = RawData.ElementSize(src);
            RawData.ToBytes(src, managedBufferStartIndex, count, data, bufferStartIndex * es);
        }
        public void GetData(Array dst) => GetData(dst, 0, 0, Math.Min(dst.Length, data.Length / RawData.ElementSize(dst)));
        public void GetData(Array dst, int managedBufferStartIndex, int bufferStartIndex, int count)
        {
            int es = RawData.ElementSize(dst);
            RawData.FromBytes(data, bufferStartIndex * es, dst, managedBufferStartIndex, count);
        }
    }

    public sealed class ComputeBuffer : GpuBufferData
    {
        public ComputeBufferType type { get; }
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default) : base(count, stride) { this.type = type; }
    }

    public sealed class GraphicsBuffer : GpuBufferData
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        public Target target { get; }
        public GraphicsBuffer(Target target, int count, int stride) : base(count, stride) { this.target = target; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything
    }

    public enum BuiltinRenderTextureType { BindableTexture = -1, None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3 }
    public enum RenderBufferLoadAction { Load = 0, Clear = 1, DontCare = 2 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public struct RenderTargetIdentifier
    {
        public readonly BuiltinRenderTextureType type;
        public readonly int nameID;
        public readonly Texture texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameID = 0; texture = null; }
        public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.None; this.nameID = nameID; texture = null; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { type = BuiltinRenderTextureType.BindableTexture; nameID = 0; texture = tex; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    public struct RenderTargetBinding
    {
        public RenderTargetIdentifier[] colorRenderTargets { get; set; }
        public RenderTargetIdentifier depthRenderTarget { get; set; }
        public RenderBufferLoadAction[] colorLoadActions { get; set; }
        public RenderBufferStoreAction[] colorStoreActions { get; set; }
        public RenderBufferLoadAction depthLoadAction { get; set; }
        public RenderBufferStoreAction depthStoreAction { get; set; }

        public RenderTargetBinding(RenderTargetIdentifier color, RenderBufferLoadAction colorLoadAction, RenderBufferStoreAction colorStoreAction,
            RenderTargetIdentifier depth, RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction)
            : this(new[] { color }, new[] { colorLoadAction }, new[] { colorStoreAction }, depth, depthLoadAction, depthStoreAction) { }

        public RenderTargetBinding(RenderTargetIdentifier[] colorRenderTargets, RenderBufferLoadAction[] colorLoadActions,
            RenderBufferStoreAction[] colorStoreActions, RenderTargetIdentifier depthRenderTarget,
            RenderBufferLoadAction depthLoadAction, RenderBufferStoreAction depthStoreAction)
        {
            this.colorRenderTargets = colorRenderTargets; this.colorLoadActions = colorLoadActions;
            this.colorStoreActions = colorStoreActions; this.depthRenderTarget = depthRenderTarget;
            this.depthLoadAction = depthLoadAction; this.depthStoreAction = depthStoreAction;
        }
    }

    // Spherical-harmonics coefficients: 3 colour channels by 9 coefficients.
    public struct SphericalHarmonicsL2
    {
        float[] c;
        public float this[int rgb, int coefficient]
        {
            // Indices are not range-checked. For example, rgb 0 with coefficient 10 reads slot 10,
            // which is rgb 1 coefficient 1, and any index reads 0 while nothing has been set.
            // Unity throws IndexOutOfRangeException for indices outside 3 by 9.
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set { c = c == null ? new float[27] : (float[])c.Clone(); c[rgb * 9 + coefficient] = value; }   // copies keep value semantics
        }
        public void Clear() => c = null;
    }

    // Records nothing that is drawn; only the name and the command count are kept.
    public sealed class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        public int sizeInBytes { get; private set; }

        /// <summary>
        /// Every recorded call adds a fixed 16 bytes whatever its arguments, whereas Unity's
        /// sizeInBytes reflects the data actually recorded.
        /// </summary>
        void Rec() => sizeInBytes += 16;

        public void Clear() => sizeInBytes = 0;
        public void Release() => Clear();
        public void Dispose() => Clear();

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1,
            MaterialPropertyBlock properties = null) => Rec();
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount,
            int instanceCount = 1, MaterialPropertyBlock properties = null) => Rec();
        public void DrawProcedural(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass,
            MeshTopology topology, int indexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) => Rec();
        public void DrawProceduralIndirect(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass,
            MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) => Rec();

        public void SetGlobalBuffer(int nameID, ComputeBuffer value) => Rec();
        public void SetGlobalBuffer(int nameID, GraphicsBuffer value) => Rec();
        public void SetGlobalConstantBuffer(ComputeBuffer buffer, int nameID, int offset, int size) => Rec();
        public void SetGlobalConstantBuffer(GraphicsBuffer buffer, int nameID, int offset, int size) => Rec();
        public void SetGlobalFloat(int nameID, float value) => Rec();
        public void SetGlobalFloat(string name, float value) => Rec();
        public void SetGlobalVector(int nameID, Vector4 value) => Rec();
        public void SetGlobalVector(string name, Vector4 value) => Rec();
        public void SetKeyword(in GlobalKeyword keyword, bool value) => Rec();
        public void SetRandomWriteTarget(int index, ComputeBuffer buffer, bool preserveCounterValue = false) => Rec();
        public void SetRandomWriteTarget(int index, GraphicsBuffer buffer, bool preserveCounterValue = false) => Rec();
        public void ClearRandomWriteTargets() => Rec();
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) => Rec();
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) => Rec();
        public void SetRenderTarget(RenderTargetBinding binding) => Rec();
    }
}
