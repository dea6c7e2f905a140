/*
 * Saves a dictionary as its entry count followed by alternating key and value instances, and
 * rebuilds it by clearing it and adding the entries back in that order.
 */
namespace ModestTree.Teak.Engine.StateSerializers
{
    using System.Collections;
    using ModestTree.Teak.Engine;

    public class DictionaryStateSerializer : TeakStateContentSerializer<IDictionary>
    {
        //
        // Methods
        //

        public override void WriteState(IDictionary value, TeakStateBuffer buffer)
        {
            buffer.Write(value.Count);

            foreach (var key in value.Keys) {
                buffer.WriteInstance(key);
                buffer.WriteInstance(value[key]);
            }
        }

        public override void ReadState(IDictionary value, TeakStateBuffer buffer)
        {
            // Clearing first keeps only the saved entries and keeps Add from meeting a key already
            // present.
            value.Clear();

            var count = buffer.ReadInt32();

            for (var idx = 0; idx < count; idx++) {
                var key = buffer.ReadInstance();
                var obj = buffer.ReadInstance();
                value.Add(key, obj);
            }
        }
    }
}
