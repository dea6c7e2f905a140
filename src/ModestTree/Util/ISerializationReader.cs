using System;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Reads named values back in the shape an ISerializationWriter wrote them. A value that was
    /// written as null reads back as null; allowNull = false makes a missing entry an error instead
    /// of giving the default.
    /// </summary>
    public interface ISerializationReader
    {
        // The version stored at the root of the document, handed to every DeserializeConstructor
        int Version { get; }

        T Read<T>(string name, bool allowNull = true);

        // Leaves value unchanged when the entry is missing
        void Read<T>(string name, ref T value, bool allowNull = true);

        object Read(Type type, string name, bool allowNull = true);

        T? ReadStructNullable<T>(string name, bool allowNull = true)
            where T : struct;

        IEnumerable<T> ReadSet<T>(string name, bool allowNull = true);

        // The text of the value being read, for serializers that store a value as one primitive
        T ReadPrimitive<T>();

        void ReadBlock<T>(string name, T value, Action<T, int, int, ISerializationReader> readItem);

        string ReadPath(string name);

        string MakeFullPath(string path);
    }
}
