/*
 * Hands saving and restoring to the object itself, so an ITeakRestorable sets its own layout in
 * the buffer and its two methods must agree on it.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using ModestTree.Teak.Engine;

    public class RestorableStateSerializer : TeakStateContentSerializer<ITeakRestorable>
    {
        //
        // Methods
        //

        public override void WriteState(ITeakRestorable value, TeakStateBuffer buffer)
        {
            value.SaveState(buffer);
        }

        public override void ReadState(ITeakRestorable value, TeakStateBuffer buffer)
        {
            value.RestoreState(buffer);
        }
    }
}
