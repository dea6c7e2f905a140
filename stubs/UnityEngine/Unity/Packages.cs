// Stand-in of the engine's text mesh package (TMPro), navigation (UnityEngine.AI), object pools
// (UnityEngine.Pool), Android permissions (UnityEngine.Android, the desktop path: every
// permission is held) and the Java bridge (no Java VM here). Values set are kept; nothing is
// drawn and no navigation mesh is baked.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }

        /// <summary>
        /// Only the font and its name are kept here, while TextMeshPro also builds a glyph atlas
        /// texture and a material for the asset.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font) => new TMP_FontAsset { sourceFontFile = font, name = font != null ? font.name : "" };
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        string m_Text = "";

        public virtual string text
        {
            get => m_Text;
            set { m_Text = value ?? ""; SetVerticesDirty(); }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>A size from the character count and font size: no glyphs are laid out here.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var length = (text ?? "").Length;
            var lineWidth = length * fontSize * 0.5f;
            var lines = width > 0f ? Mathf.Max(1f, Mathf.Ceil(lineWidth / width)) : 1f;
            return new Vector2(width > 0f ? Mathf.Min(lineWidth, width) : lineWidth, lines * fontSize * 1.2f);
        }

        protected float GetPreferredWidth() => GetPreferredValues(text, 0f, 0f).x;

        protected float GetPreferredHeight() => GetPreferredValues(text, rectTransform != null ? rectTransform.rect.width : 0f, 0f).y;
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public sealed class NavMeshData : Object { }

    public sealed class NavMeshAgent : Behaviour { }

    public sealed class NavMeshObstacle : Behaviour { }

    public struct NavMeshDataInstance
    {
        /// <summary>
        /// Always false here, and Remove does nothing, while in Unity an instance stays valid from
        /// when its data is added until it is removed.
        /// </summary>
        public bool valid => false;

        public void Remove() { }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        static int s_NextAgentTypeId = 1;

        public static NavMeshBuildSettings CreateSettings() => new NavMeshBuildSettings
        {
            agentTypeID = s_NextAgentTypeId++,
            agentRadius = 0.5f,
            agentHeight = 2f,
            agentSlope = 45f,
            agentClimb = 0.75f,
        };

        // Nothing keeps the settings by their id (no nav mesh is baked), so none is removed.
        public static void RemoveSettings(int agentTypeID) { }
    }
}

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        int CountInactive { get; }
        T Get();
        void Release(T element);
        void Clear();
    }

    /// <summary>A stack of released objects: Get takes one back or creates one; releases past the maximum are destroyed.</summary>
    public class ObjectPool<T> : IObjectPool<T>, IDisposable where T : class
    {
        readonly Stack<T> m_Stack;
        readonly Func<T> m_CreateFunc;
        readonly Action<T> m_ActionOnGet;
        readonly Action<T> m_ActionOnRelease;
        readonly Action<T> m_ActionOnDestroy;
        readonly bool m_CollectionCheck;
        readonly int m_MaxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            m_Stack = new Stack<T>(defaultCapacity);
            m_CreateFunc = createFunc;
            m_ActionOnGet = actionOnGet;
            m_ActionOnRelease = actionOnRelease;
            m_ActionOnDestroy = actionOnDestroy;
            m_CollectionCheck = collectionCheck;
            m_MaxSize = maxSize;
        }

        public int CountAll { get; private set; }
        public int CountInactive => m_Stack.Count;

        public T Get()
        {
            T element;
            if (m_Stack.Count == 0)
            {
                element = m_CreateFunc();
                CountAll++;
            }
            else
            {
                element = m_Stack.Pop();
            }
            m_ActionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (m_CollectionCheck && m_Stack.Count > 0 && m_Stack.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            m_ActionOnRelease?.Invoke(element);
            if (CountInactive < m_MaxSize)
            {
                m_Stack.Push(element);
            }
            else
            {
                CountAll--;
                m_ActionOnDestroy?.Invoke(element);
            }
        }

        public void Clear()
        {
            if (m_ActionOnDestroy != null)
                foreach (var element in m_Stack) m_ActionOnDestroy(element);
            m_Stack.Clear();
            CountAll = 0;
        }

        public void Dispose() => Clear();
    }
}

namespace UnityEngine
{
    /// <summary>There is no Java virtual machine on this platform: creating a Java object or class fails.</summary>
    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject(string className, params object[] args)
        {
            throw new Exception($"AndroidJavaObject {className}: no Java virtual machine on this platform");
        }

        protected AndroidJavaObject() { }

        /// <summary>
        /// Call, CallStatic and GetStatic do nothing here and give the type's default, where Unity
        /// calls into Java.
        /// </summary>
        public void Call(string methodName, params object[] args) { }
        public ReturnType Call<ReturnType>(string methodName, params object[] args) => default(ReturnType);
        public void CallStatic(string methodName, params object[] args) { }
        public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) => default(ReturnType);
        public FieldType GetStatic<FieldType>(string fieldName) => default(FieldType);
        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
        {
            throw new Exception($"AndroidJavaClass {className}: no Java virtual machine on this platform");
        }
    }

    /// <summary>A C# object that Java code would call through an interface; nothing calls it here.</summary>
    public class AndroidJavaProxy
    {
        public readonly string javaInterface;

        public AndroidJavaProxy(string javaInterface) { this.javaInterface = javaInterface; }
    }
}

namespace UnityEngine.Android
{
    public struct Permission
    {
        public static bool HasUserAuthorizedPermission(string permission) => true;

        public static void RequestUserPermission(string permission) { }
    }
}
