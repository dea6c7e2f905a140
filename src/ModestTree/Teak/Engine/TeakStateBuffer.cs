/*
 * Holds one object's recorded data within a TeakState. Its helpers write references to other
 * objects as state indices, and read them back through the owning state by looking up and
 * restoring the matching buffers.
 */
using System;
using UnityEngine;

namespace ModestTree.Teak.Engine
{
    public sealed class TeakStateBuffer : NetBuffer
    {
        public TeakState State;
        public int StateIndex;
        public bool IsSaveStarted;
        public bool IsSaveComplete;
        public bool IsSerialized;
        public long StateEndPosition;
        public object SavedInstance;
        public Type SavedInstanceType;

        /// <summary>
        /// Writes the value's data inline in this buffer, not as a separate reference, using the
        /// serializer bound to the given type rather than the value's runtime type.
        /// </summary>
        public void WriteBase(Type type, object value)
        {
            State.GetSerializer(type).WriteState(ref value, this);
        }

        public void ReadBase(Type type, object value)
        {
            State.GetSerializer(type).ReadState(ref value, this);
        }

        public void WriteBase<T>(T value)
        {
            WriteBase(typeof(T), value);
        }

        public void ReadBase<T>(T value)
        {
            ReadBase(typeof(T), value);
        }

        /// <summary>
        /// Components are written in x, y, z order, and ReadVector3 reads them back in that order.
        /// </summary>
        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public Vector3 ReadVector3()
        {
            // C# evaluates arguments left to right, so the three reads fill x, y and z in write
            // order.
            return new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        }

        public Quaternion ReadQuaternion()
        {
            return new Quaternion(
                ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        }

        /// <summary>
        /// Null is written as index 0. Any other value gets one buffer per save and is saved at
        /// most once per pass, so repeated or cyclic references all write the same index.
        /// </summary>
        public void WriteInstance(object value)
        {
            if (value == null)
            {
                Write(0);
                return;
            }

            var buffer = State.GetBuffer(value);

            State.SaveBuffer(buffer);
            Write(buffer.StateIndex);
        }

        public T ReadInstance<T>()
        {
            return (T)ReadInstance();
        }

        public object ReadInstance()
        {
            var index = ReadInt32();

            if (index == 0)
                return null;

            var buffer = State.LookupBuffer(index);

            State.RestoreBuffer(buffer);

            return buffer.SavedInstance;
        }

        /// <summary>
        /// Records only the reference: the object's data is never serialized, and ReadImmutable
        /// hands back the same instance.
        /// </summary>
        public void WriteImmutable(object value)
        {
            if (value == null)
            {
                Write(0);
                return;
            }

            var buffer = State.GetBuffer(value);

            Write(buffer.StateIndex);
        }

        public T ReadImmutable<T>()
        {
            return (T)ReadImmutable();
        }

        public object ReadImmutable()
        {
            var index = ReadInt32();

            if (index == 0)
                return null;

            // Unlike ReadInstance, this does not restore the referenced buffer.
            var buffer = State.LookupBuffer(index);

            return buffer.SavedInstance;
        }
    }
}
