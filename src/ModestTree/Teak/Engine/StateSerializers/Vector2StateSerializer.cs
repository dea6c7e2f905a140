/*
 * Writes a Vector2 as two floats, x then y, and reads them back in the same order.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using UnityEngine;

    public class Vector2StateSerializer : TeakStateValueSerializer<Vector2>
    {
        //
        // Methods
        //

        public override Vector2 ReadState(TeakStateBuffer buffer)
        {
            // Both fields are set before return, so the struct needs no constructor.
            Vector2 vec;
            vec.x = buffer.ReadFloat();
            vec.y = buffer.ReadFloat();
            return vec;
        }


        public override void WriteState(Vector2 value, TeakStateBuffer buffer)
        {
            buffer.Write(value.x);
            buffer.Write(value.y);
        }
    }
}
