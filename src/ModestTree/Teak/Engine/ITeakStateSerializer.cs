/*
 * Declares a serializer that writes or reads an instance's state, taking the instance by reference
 * so it may be replaced.
 */
namespace ModestTree.Teak.Engine
{
    public interface ITeakStateSerializer
    {
        void WriteState(ref object instance, TeakStateBuffer buffer);
        void ReadState(ref object instance, TeakStateBuffer buffer);
    }
}
