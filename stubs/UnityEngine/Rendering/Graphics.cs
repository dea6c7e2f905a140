// Stand-in of the game engine's drawing calls (Graphics, GL) and of UnityEngine.Rendering and the
// universal render pipeline's types: calls keep the render target they set and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// No pixels are copied from source, with or without a material: dest keeps its content and
        /// only becomes the active render texture, while Unity draws source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { RenderTexture.active = dest; }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { RenderTexture.active = dest; }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { RenderTexture.active = dest; }
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face, int depthSlice) { RenderTexture.active = rt; }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
    }

    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;
        public const int LINES = 1;

        static readonly Stack<Matrix4x4> s_Matrices = new Stack<Matrix4x4>();

        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        public static void PushMatrix() { s_Matrices.Push(modelview); }
        public static void PopMatrix() { if (s_Matrices.Count > 0) modelview = s_Matrices.Pop(); }
        /// <summary>
        /// Unity sets an orthographic projection here and LoadProjectionMatrix loads the given one,
        /// while in this stub neither changes any state, so PushMatrix and PopMatrix track only
        /// modelview.
        /// </summary>
        public static void LoadOrtho() { }
        public static void LoadProjectionMatrix(Matrix4x4 mat) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Color(Color c) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }

    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public enum CullMode { Off, Front, Back }

    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public enum DefaultReflectionMode { Skybox, Custom }

    public enum BuiltinRenderTextureType { CameraTarget = -1, None = 0, CurrentActive = 1 }

    public enum RenderTextureSubElement { Color, Depth, Stencil, Default }

    public struct RenderTargetIdentifier
    {
        readonly int m_NameID;
        readonly BuiltinRenderTextureType m_Type;
        readonly Texture m_Texture;

        public RenderTargetIdentifier(int nameID) { m_NameID = nameID; m_Type = BuiltinRenderTextureType.None; m_Texture = null; }
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_NameID = 0; m_Type = type; m_Texture = null; }
        public RenderTargetIdentifier(Texture tex) { m_NameID = 0; m_Type = BuiltinRenderTextureType.None; m_Texture = tex; }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>Records nothing: a buffer keeps only its name.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }

        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
    }

    public struct ScriptableRenderContext
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public abstract class RenderPipeline : IDisposable
    {
        public bool disposed { get; private set; }

        public void Dispose() { disposed = true; }
    }

    public static class RenderPipelineManager
    {
        /// <summary>
        /// Nothing in this stub sets currentPipeline or raises these events, so it stays null and
        /// handlers never run, while Unity sets it and raises them as the active pipeline is
        /// created and disposed and as each camera renders.
        /// </summary>
        public static RenderPipeline currentPipeline { get; private set; }

        public static event Action activeRenderPipelineCreated;
        public static event Action activeRenderPipelineDisposed;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }

    public sealed class GraphicsSettings : Object
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{

    public class RTHandle
    {
        /// <summary>
        /// Every handle, even null, converts to the camera target, while in the universal render
        /// pipeline a handle converts to its own texture.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
    }

    public abstract class ScriptableRenderer
    {
        public RTHandle cameraColorTargetHandle { get; } = new RTHandle();

        /// <summary>
        /// The pass is dropped and its Execute is never called, while the universal pipeline runs
        /// it as the camera renders.
        /// </summary>
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    public struct CameraData
    {
        public Camera camera;
        public ScriptableRenderer renderer;
        public RenderTextureDescriptor cameraTargetDescriptor;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public abstract class ScriptableRenderPass
    {

        public abstract void Execute(ScriptableRenderContext context, ref RenderingData renderingData);
    }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset { }

    public class UniversalRenderer : ScriptableRenderer { }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public ScriptableRenderer scriptableRenderer { get; } = new UniversalRenderer();
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}

namespace UnityEngine
{
    public enum CubemapFace
    {
        Unknown = -1,
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ
    }
}
