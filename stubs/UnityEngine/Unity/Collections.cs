// Stand-in of the engine's Unity.Collections, Unity.Mathematics and Unity.Burst packages: a native
// array over managed memory, the float2 vector, and the Burst attribute (code runs as plain C#).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Array;

        /// <summary>
        /// The allocator and options are ignored: the array is a managed one and always starts
        /// zeroed, where Unity leaves the memory uninitialized for UninitializedMemory.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_Array = (T[])array.Clone();
        }

        public int Length => m_Array?.Length ?? 0;

        public T this[int index]
        {
            get => m_Array[index];
            set => m_Array[index] = value;
        }

        /// <summary>
        /// A source longer than this array is copied only in part here, where Unity throws when the
        /// lengths differ.
        /// </summary>
        public void CopyFrom(T[] array) => Array.Copy(array, m_Array, Length);
        public void CopyTo(T[] array) => Array.Copy(m_Array, array, Length);
        public T[] ToArray() => (T[])(m_Array ?? new T[0]).Clone();

        public void Dispose() { m_Array = null; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Array ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y) { this.x = x; this.y = y; }

        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 other && Equals(other);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"float2({x}f, {y}f)";
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute { }
}
