// Stand-in of the game engine's renderer components, lights, lines, particles, gradients and the
// global render settings: they keep the values set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_SharedMaterials = new Material[0];
        bool m_InstancedMaterials;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity's isVisible is true only while some camera sees the renderer; this stub counts
        /// every enabled renderer on an active object as visible.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public int lightmapIndex { get; set; } = -1;
        public int realtimeLightmapIndex { get; set; } = -1;
        /// <summary>
        /// This is always false in this stub; Unity reports true for renderers combined by static
        /// batching.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material[] sharedMaterials
        {
            get => (Material[])m_SharedMaterials.Clone();
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; m_InstancedMaterials = false; }
        }

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set
            {
                if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1];
                m_SharedMaterials[0] = value;
                m_InstancedMaterials = false;
            }
        }

        /// <summary>The first read makes copies of the shared materials that belong to this renderer alone.</summary>
        public Material[] materials
        {
            get { Instance(); return (Material[])m_SharedMaterials.Clone(); }
            set { m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; m_InstancedMaterials = true; }
        }

        public Material material
        {
            get { Instance(); return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set { sharedMaterial = value; m_InstancedMaterials = true; }
        }

        void Instance()
        {
            if (m_InstancedMaterials) return;
            for (var i = 0; i < m_SharedMaterials.Length; i++)
                if (m_SharedMaterials[i] != null)
                    m_SharedMaterials[i] = new Material(m_SharedMaterials[i]) { name = m_SharedMaterials[i].name + " (Instance)" };
            m_InstancedMaterials = true;
        }

        /// <summary>World bounds of the mesh that a MeshFilter on the same object holds (a point at the position without one).</summary>
        public virtual Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                var m = transform.localToWorldMatrix;
                var result = new Bounds(m.MultiplyPoint(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(m.MultiplyPoint(corner));
                }
                return result;
            }
        }

        MaterialPropertyBlock m_PropertyBlock;

        public void SetPropertyBlock(MaterialPropertyBlock properties) { m_PropertyBlock = properties; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Instanced;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }

        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_Instanced = true; }
                else if (!m_Instanced) { m_Mesh = Instantiate(m_Mesh); m_Instanced = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Flare : Object { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float cookieSize { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public Flare flare { get; set; }
    }

    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => m_ColorKeys; set => m_ColorKeys = value ?? new GradientColorKey[0]; }
        public GradientAlphaKey[] alphaKeys { get => m_AlphaKeys; set => m_AlphaKeys = value ?? new GradientAlphaKey[0]; }
        public GradientMode mode { get; set; }

        /// <summary>The colour and alpha at a time, blended between the keys around it (or the earlier key in Fixed mode).</summary>
        public Color Evaluate(float time)
        {
            var c = Sample(m_ColorKeys, k => k.time, k => new Vector4(k.color.r, k.color.g, k.color.b, 0f), time);
            var a = Sample(m_AlphaKeys, k => k.time, k => new Vector4(k.alpha, 0f, 0f, 0f), time);
            return new Color(c.x, c.y, c.z, a.x);
        }

        Vector4 Sample<T>(T[] keys, Func<T, float> timeOf, Func<T, Vector4> valueOf, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            var sorted = (T[])keys.Clone();
            Array.Sort(sorted, (x, y) => timeOf(x).CompareTo(timeOf(y)));
            if (time <= timeOf(sorted[0])) return valueOf(sorted[0]);
            for (var i = 1; i < sorted.Length; i++)
            {
                if (time > timeOf(sorted[i])) continue;
                if (mode == GradientMode.Fixed) return valueOf(sorted[i]);
                var t = Mathf.InverseLerp(timeOf(sorted[i - 1]), timeOf(sorted[i]), time);
                return Vector4.Lerp(valueOf(sorted[i - 1]), valueOf(sorted[i]), t);
            }
            return valueOf(sorted[sorted.Length - 1]);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));
        }
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// This stays true after Play until Stop is called. Unity turns it false by itself once a
        /// non-looping system has finished.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play() { Play(true); }
        /// <summary>
        /// withChildren is ignored here. Unity also plays the child particle systems, whose
        /// isPlaying stays false in this stub.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; }
        public void Stop() { Stop(true); }
        public void Stop(bool withChildren) { isPlaying = false; }
        public void Clear() { Clear(true); }
        /// <summary>
        /// This does nothing. Unity removes all live particles, but this stub never holds any.
        /// </summary>
        public void Clear(bool withChildren) { }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class LightProbeGroup : Behaviour { }

    public sealed class ReflectionProbe : Behaviour { }

    public sealed class OcclusionArea : Component { }

    public sealed class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public sealed class RenderSettings : Object
    {
        public static Material skybox { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static Texture customReflection { get; set; }
        public static Rendering.DefaultReflectionMode defaultReflectionMode { get; set; }
    }

    public static class DynamicGI
    {
        /// <summary>
        /// This is empty here; Unity recomputes the ambient and reflection lighting from the
        /// current environment.
        /// </summary>
        public static void UpdateEnvironment() { }
    }

    public sealed class LightProbes : Object
    {
        /// <summary>
        /// This is empty here; Unity rebuilds the light probe tetrahedra.
        /// </summary>
        public static void Tetrahedralize() { }
    }

    public sealed class LightmapSettings : Object
    {
        public static LightProbes lightProbes { get; set; }
    }

    public struct WebCamDevice
    {
        public string name { get; set; }
        public bool isFrontFacing { get; set; }
        public WebCamKind kind { get; set; }
        public Resolution[] availableResolutions { get; set; }
        public string depthCameraName { get; set; }
        public bool isAutoFocusPointSupported { get; set; }
    }

    public enum WebCamKind { WideAngle = 1, Telephoto = 2, ColorAndDepth = 3, UltraWideAngle = 4 }

    /// <summary>
    /// The host's cameras: none unless the host connects one (Cameras, by name), whose texture
    /// then shows the one frame the host gives it; otherwise a started texture gets no frames.
    /// </summary>
    public sealed class WebCamTexture : Texture
    {
        public static readonly Dictionary<string, Texture2D> Cameras = new Dictionary<string, Texture2D>();

        public static WebCamDevice[] devices => Cameras.Keys.Select(name => new WebCamDevice { name = name }).ToArray();

        public WebCamTexture() { }
        /// <summary>
        /// Width and height come from the host's frame at construction and stay 0 for an unknown
        /// device. Unity reports a placeholder size until the camera delivers its first frame.
        /// </summary>
        public WebCamTexture(string deviceName)
        {
            this.deviceName = deviceName;
            if (deviceName != null && Cameras.TryGetValue(deviceName, out var frame))
            {
                width = frame.width;
                height = frame.height;
            }
        }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight) : this(deviceName)
        {
            this.requestedWidth = requestedWidth;
            this.requestedHeight = requestedHeight;
        }

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) : this(deviceName, requestedWidth, requestedHeight)
        {
            this.requestedFPS = requestedFPS;
        }

        public float requestedFPS { get; set; }

        public string deviceName { get; set; }
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This is fixed to false; Unity reports true on frames where the camera delivered a new
        /// image.
        /// </summary>
        public bool didUpdateThisFrame => false;
        public int videoRotationAngle => 0;
        public bool videoVerticallyMirrored => false;

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }

        public Color32[] GetPixels32() => deviceName != null && Cameras.TryGetValue(deviceName, out var frame) ? frame.GetPixels32() : new Color32[width * height];
    }
}
