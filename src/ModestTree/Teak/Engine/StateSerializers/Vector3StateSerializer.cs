/*
 * Writes a Vector3 as three floats, x, y, then z, and reads them back in that order.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using UnityEngine;

    public class Vector3StateSerializer : TeakStateValueSerializer<Vector3>
    {
        //
        // Methods
        //

        public override Vector3 ReadState(TeakStateBuffer buffer)
        {
            // Each field is read in write order; swapping two reads would silently swap components
            // on restore.
            Vector3 vec;
            vec.x = buffer.ReadFloat();
            vec.y = buffer.ReadFloat();
            vec.z = buffer.ReadFloat();
            return vec;
        }


        public override void WriteState(Vector3 value, TeakStateBuffer buffer)
        {
            buffer.Write(value.x);
            buffer.Write(value.y);
            buffer.Write(value.z);
        }
    }
}
