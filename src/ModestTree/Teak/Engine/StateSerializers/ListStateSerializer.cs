/*
 * Saves a list as its count followed by each element instance, and reads it back in one of three
 * ways depending on whether the list is read-only, fixed-size or growable.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using System.Collections;
    using ModestTree.Teak.Engine;

    public class ListStateSerializer : TeakStateContentSerializer<IList>
    {
        //
        // Methods
        //

        public override void WriteState(IList value, TeakStateBuffer buffer)
        {
            buffer.Write(value.Count);

            for (int idx = 0; idx < value.Count; idx++)
                buffer.WriteInstance(value[idx]);
        }

        public override void ReadState(IList value, TeakStateBuffer buffer)
        {
            var count = buffer.ReadInt32();

            // A read-only list cannot be written, so each saved element is compared with the
            // current one by reference, and any difference throws.
            if (value.IsReadOnly) {
                for (int idx = 0; idx < count; idx++) {
                    if (value[idx] != buffer.ReadInstance())
                        throw Assert.CreateException("List state mismatch");
                }
            }
            else if (value.IsFixedSize) {
                for (int idx = 0; idx < count; idx++)
                    value[idx] = buffer.ReadInstance();
            }
            else {
                value.Clear();

                for (int idx = 0; idx < count; idx++)
                    value.Add(buffer.ReadInstance());
            }
        }
    }
}
