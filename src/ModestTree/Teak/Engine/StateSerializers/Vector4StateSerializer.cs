/*
 * Writes a Vector4 as four floats in x, y, z, w order and reads them back in the same order, the
 * same layout the quaternion uses.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using UnityEngine;

    public class Vector4StateSerializer : TeakStateValueSerializer<Vector4>
    {
        //
        // Methods
        //

        public override Vector4 ReadState(TeakStateBuffer buffer)
        {
            // Assigning all four fields makes the local definitely assigned without a constructor.
            Vector4 vec;
            vec.x = buffer.ReadFloat();
            vec.y = buffer.ReadFloat();
            vec.z = buffer.ReadFloat();
            vec.w = buffer.ReadFloat();
            return vec;
        }

        public override void WriteState(Vector4 value, TeakStateBuffer buffer)
        {
            buffer.Write(value.x);
            buffer.Write(value.y);
            buffer.Write(value.z);
            buffer.Write(value.w);
        }
    }
}
