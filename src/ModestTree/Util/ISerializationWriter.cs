using System;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Writes named values. Each value is stored under its name; a value whose type differs from
    /// the declared one carries the name its serializer was registered with.
    /// </summary>
    public interface ISerializationWriter
    {
        void Write<T>(string name, T value);

        void Write(Type type, string name, object value);

        void WriteStructNullable<T>(string name, T? value)
            where T : struct;

        // Each item is stored as its own entry under the given name
        void WriteSet<T>(string name, IEnumerable<T> values);

        // Stores the value being written as one primitive (see ReadPrimitive)
        void WritePrimitive<T>(T value);

        void WriteBlock<T>(string name, T value, int count, Action<T, int, ISerializationWriter> writeItem);

        // Stores the path relative to the directory given to the serialization call
        void WritePath(string name, string path);

        string MakeRelativePath(string path);
    }
}
