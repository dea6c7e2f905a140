/*
 * Writes a quaternion as four floats in x, y, z, w order and reads them back in that same order
 * into a new value.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using UnityEngine;

    public class QuaternionStateSerializer : TeakStateValueSerializer<Quaternion>
    {
        //
        // Methods
        //

        public override Quaternion ReadState(TeakStateBuffer buffer)
        {
            // Fields are assigned one by one, so the read order must match the write order
            // exactly.
            Quaternion quat;
            quat.x = buffer.ReadFloat();
            quat.y = buffer.ReadFloat();
            quat.z = buffer.ReadFloat();
            quat.w = buffer.ReadFloat();
            return quat;
        }

        public override void WriteState(Quaternion value, TeakStateBuffer buffer)
        {
            buffer.Write(value.x);
            buffer.Write(value.y);
            buffer.Write(value.z);
            buffer.Write(value.w);
        }
    }
}
