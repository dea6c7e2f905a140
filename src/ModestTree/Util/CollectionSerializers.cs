/*
 * Maps lists, dictionaries and sorted lists to a repeated "Item" entry, and each key-value pair to
 * a struct with Key and Value entries. A dictionary's items therefore pass through
 * KeyValuePairSerializer. Reading fills the instance it is given rather than creating one.
 */
using System.Collections.Generic;

namespace ModestTree.Util
{
    // The serializers of the collection types, which need no registration: the SerializerRegistry
    // makes one for each closed type it meets. Every item is stored as an Item entry.

    public class ListSerializer<T> : Serializer<List<T>>
    {
        public override void SerializeContents(List<T> value, ISerializationWriter writer)
        {
            writer.WriteSet("Item", value);
        }

        public override void DeserializeContents(List<T> value, int version, ISerializationReader reader)
        {
            // Appends to the given list, so any items already in it are kept; version is not read.
            value.AddRange(reader.ReadSet<T>("Item"));
        }
    }

    public class DictionarySerializer<TKey, TValue> : Serializer<Dictionary<TKey, TValue>>
    {
        public override void SerializeContents(Dictionary<TKey, TValue> value, ISerializationWriter writer)
        {
            writer.WriteSet("Item", value);
        }

        public override void DeserializeContents(Dictionary<TKey, TValue> value, int version, ISerializationReader reader)
        {
            foreach (var pair in reader.ReadSet<KeyValuePair<TKey, TValue>>("Item"))
            {
                // Add throws on a key stored twice instead of keeping either value.
                value.Add(pair.Key, pair.Value);
            }
        }
    }

    public class SortedListSerializer<TKey, TValue> : Serializer<SortedList<TKey, TValue>>
    {
        public override void SerializeContents(SortedList<TKey, TValue> value, ISerializationWriter writer)
        {
            writer.WriteSet("Item", value);
        }

        public override void DeserializeContents(SortedList<TKey, TValue> value, int version, ISerializationReader reader)
        {
            foreach (var pair in reader.ReadSet<KeyValuePair<TKey, TValue>>("Item"))
            {
                // SortedList orders by key as items are added, so the stored order does not
                // matter.
                value.Add(pair.Key, pair.Value);
            }
        }
    }

    public class KeyValuePairSerializer<TKey, TValue> : StructSerializer<KeyValuePair<TKey, TValue>>
    {
        public override void SerializeConstructor(ref KeyValuePair<TKey, TValue> value, ISerializationWriter writer)
        {
            // Key is written before Value, and DeserializeConstructor reads both back by name.
            writer.Write("Key", value.Key);
            writer.Write("Value", value.Value);
        }

        public override void DeserializeConstructor(out KeyValuePair<TKey, TValue> value, int version, ISerializationReader reader)
        {
            // KeyValuePair has no setters, so it is built from both values in one constructor
            // call.
            value = new KeyValuePair<TKey, TValue>(reader.Read<TKey>("Key"), reader.Read<TValue>("Value"));
        }
    }
}
