/*
 * Adapts typed serializers to the object-based ITeakStateSerializer by casting the boxed instance
 * to T, which throws when the instance is not a T.
 */
using System.Linq.Expressions;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// ReadState fills in the existing instance, so the ref argument is never reassigned.
    /// </summary>
    public abstract class TeakStateContentSerializer<T> : ITeakStateSerializer
    {
        public abstract void WriteState(T value, TeakStateBuffer buffer);
        public abstract void ReadState(T value, TeakStateBuffer buffer);

        void ITeakStateSerializer.WriteState(ref object instance, TeakStateBuffer buffer)
        {
            this.WriteState((T)instance, buffer);
        }

        void ITeakStateSerializer.ReadState(ref object instance, TeakStateBuffer buffer)
        {
            this.ReadState((T)instance, buffer);
        }
    }

    /// <summary>
    /// ReadState returns a new T, which is stored back through the ref argument and replaces the
    /// caller's object. A value-type T is boxed on the way.
    /// </summary>
    public abstract class TeakStateValueSerializer<T> : ITeakStateSerializer
    {
        public abstract void WriteState(T value, TeakStateBuffer buffer);
        public abstract T ReadState(TeakStateBuffer buffer);

        void ITeakStateSerializer.WriteState(ref object instance, TeakStateBuffer buffer)
        {
            this.WriteState((T)instance, buffer);
        }

        void ITeakStateSerializer.ReadState(ref object instance, TeakStateBuffer buffer)
        {
            instance = this.ReadState(buffer);
        }
    }
}
