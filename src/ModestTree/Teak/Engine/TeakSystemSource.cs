/*
 * Identifies a single line in a file, given by path, as an ISource. Equality covers the path and
 * the line number, and the hash is built from both. ToString gives a "path line N" form, and the
 * nested serializer writes the two values and rebuilds the object from them.
 */
using System;
using UnityEngine.Assertions;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Teak.Engine
{
    public class TeakSystemSource : ISource, IEquatable<ISource>
    {
        private readonly string _fileName;
        private readonly int _line;

        /// <summary>
        /// Path and line are kept as given, with no validation.
        /// </summary>
        public TeakSystemSource(string fileName, int line)
        {
            _fileName = fileName;
            _line = line;
        }

        public string FullPath
        {
            get
            {
                return _fileName;
            }
        }

        public int Line
        {
            get
            {
                return _line;
            }
        }

        public override int GetHashCode()
        {
            int hash = unchecked(17 * 23);
            int fileNameHash = ((hash + _fileName?.GetHashCode()) ?? 0) * 23;
            return (fileNameHash + _line.GetHashCode());
        }

        public override bool Equals(object other)
        {
            return Equals(other as TeakSystemSource);
        }

        public bool Equals(ISource other)
        {
            return Equals(other as TeakSystemSource);
        }

        public bool Equals(TeakSystemSource other)
        {
            // FullPath and Line are the only values compared, the same two that are hashed.
            // Another ISource type never compares equal, because the cast in the other overloads
            // yields null.
            return other != null &&
                other.FullPath == FullPath &&
                other.Line == Line;
        }

        public override string ToString()
        {
            return string.Format("{0} line {1}", _fileName, _line);
        }

        public class Serializer : ModestTree.Util.Serializer<TeakSystemSource>
        {
            public override void SerializeConstructor(TeakSystemSource value, ISerializationWriter writer)
            {
                // The path is written under "FileName", the key DeserializeConstructor reads back;
                // the version argument there is ignored.
                writer.Write("FileName", value._fileName);
                writer.Write("Line", value._line);
            }

            public override TeakSystemSource DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new TeakSystemSource(
                    reader.Read<string>("FileName"),
                    reader.Read<int>("Line"));
            }
        }
    }
}
