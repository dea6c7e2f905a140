// Stand-in of the game engine's materials, shaders and meshes: they keep the values set on them
// (properties, keywords, vertices, triangles) and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        /// <summary>Every shader name is known: the same Shader object comes back for a name.</summary>
        public static Shader Find(string name)
        {
            // Unity returns null for a name it has no shader for, while here an unknown name
            // creates and caches a new Shader, so Find never returns null.
            if (!s_Shaders.TryGetValue(name, out var shader))
                s_Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out var id))
                    s_PropertyIds[name] = id = s_PropertyIds.Count + 1;
                return id;
            }
        }

        public bool isSupported => true;

        public static void SetGlobalTexture(int nameID, Texture value) { s_Globals[nameID] = value; }
        public static void SetGlobalTexture(string name, Texture value) { SetGlobalTexture(PropertyToID(name), value); }
        public static void SetGlobalTexture(int nameID, RenderTexture value, Rendering.RenderTextureSubElement element) { s_Globals[nameID] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) { s_Globals[nameID] = value; }
        public static void SetGlobalVector(string name, Vector4 value) { SetGlobalVector(PropertyToID(name), value); }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var pair in source.m_Properties) m_Properties[pair.Key] = pair.Value;
            foreach (var pair in source.m_Tags) m_Tags[pair.Key] = pair.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public string[] shaderKeywords
        {
            get { var result = new string[m_Keywords.Count]; m_Keywords.CopyTo(result); return result; }
            set { m_Keywords.Clear(); if (value != null) m_Keywords.UnionWith(value); }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        T Get<T>(int id) => m_Properties.TryGetValue(id, out var value) && value is T t ? t : default(T);

        /// <summary>
        /// Unity asks the shader whether it declares the property, while here only properties set
        /// on this material count, so a new material has none.
        /// </summary>
        public bool HasProperty(string name) => m_Properties.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Properties.ContainsKey(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Properties[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Get<Color>(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_Properties[nameID] = value;
        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get<float>(nameID);

        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_Properties[nameID] = value;

        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Properties[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_Properties[nameID] = value;
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID);

        public void SetTextureOffset(string name, Vector2 value) => m_Properties[Shader.PropertyToID(name + "_ST.offset")] = value;
        public Vector2 GetTextureOffset(string name) => Get<Vector2>(Shader.PropertyToID(name + "_ST.offset"));
        public void SetTextureScale(string name, Vector2 value) => m_Properties[Shader.PropertyToID(name + "_ST.scale")] = value;
        public Vector2 GetTextureScale(string name) => m_Properties.TryGetValue(Shader.PropertyToID(name + "_ST.scale"), out var v) ? (Vector2)v : Vector2.one;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        /// <summary>
        /// Only tags set through SetOverrideTag are found and searchFallbacks is ignored, while
        /// Unity also reads the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => m_Tags.TryGetValue(tag, out var val) ? val : "";

        /// <summary>
        /// Nothing is drawn and any pass index reports success.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Properties = new Dictionary<int, object>();

        public void SetColor(string name, Color value) => m_Properties[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Properties[nameID] = value;
        public void Clear() => m_Properties.Clear();
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        readonly List<int[]> m_SubMeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Vector2[] uv3 { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Bounds bounds { get; set; }
        public bool isReadable => true;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                // Unity rejects indices that point past the vertex array, while this setter stores
                // any indices unchecked, so RecalculateNormals throws on them later.
                m_SubMeshes.Clear();
                m_SubMeshes.Add(value ?? new int[0]);
                RecalculateBounds();
            }
        }

        public void Clear()
        {
            // uv2 and uv3 are not reset here, while Unity's Clear drops every vertex attribute.
            vertices = new Vector3[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            uv = new Vector2[0];
            colors = new Color[0];
            colors32 = new Color32[0];
            m_SubMeshes.Clear();
            m_SubMeshes.Add(new int[0]);
            bounds = default(Bounds);
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh) => SetTriangles(inTriangles.ToArray(), submesh);

        public void SetTriangles(int[] inTriangles, int submesh)
        {
            // A sub-mesh index past the end grows subMeshCount here, while Unity reports an
            // out-of-bounds error.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = inTriangles;
            RecalculateBounds();
        }

        /// <summary>Appends every instance's vertices (moved by its transform) and triangles; one sub-mesh each unless merged.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>();
            var subs = new List<List<int>>();
            foreach (var instance in combine)
            {
                if (instance.mesh == null) continue;
                var offset = verts.Count;
                foreach (var v in instance.mesh.vertices) verts.Add(useMatrices ? instance.transform.MultiplyPoint(v) : v);
                var tris = new List<int>();
                foreach (var index in instance.mesh.GetTriangles(instance.subMeshIndex)) tris.Add(index + offset);
                if (mergeSubMeshes && subs.Count > 0) subs[0].AddRange(tris);
                else subs.Add(tris);
            }
            // Only positions and triangles are combined, because Clear empties normals, tangents,
            // uv and colours, while Unity carries them over from the instances.
            Clear();
            vertices = verts.ToArray();
            m_SubMeshes.Clear();
            foreach (var sub in subs) m_SubMeshes.Add(sub.ToArray());
            if (m_SubMeshes.Count == 0) m_SubMeshes.Add(new int[0]);
            RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default(Bounds); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Face normals summed at each vertex and normalised.</summary>
        public void RecalculateNormals()
        {
            var result = new Vector3[vertices.Length];
            foreach (var sub in m_SubMeshes)
                for (var i = 0; i + 2 < sub.Length; i += 3)
                {
                    var n = Vector3.Cross(vertices[sub[i + 1]] - vertices[sub[i]], vertices[sub[i + 2]] - vertices[sub[i]]);
                    result[sub[i]] += n;
                    result[sub[i + 1]] += n;
                    result[sub[i + 2]] += n;
                }
            for (var i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normals = result;
        }

        public void RecalculateTangents()
        {
            var result = new Vector4[vertices.Length];
            // Every tangent is set to (1, 0, 0, 1), while Unity derives them from the normals and
            // uv.
            for (var i = 0; i < result.Length; i++) result[i] = new Vector4(1f, 0f, 0f, 1f);
            tangents = result;
        }
    }
}
