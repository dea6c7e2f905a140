/*
 * Overlays a float and a uint at the same offset, so either field reinterprets the other's bits.
 */
namespace ModestTree.Teak.Engine
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Explicit)]
    public struct SingleUIntUnion
    {
        [FieldOffset(0)]
        public float SingleValue;

        [FieldOffset(0)]
        public uint UIntValue;
    }
}
