/*
 * Records a span, given as start and end line and column, within a named file tied to an asset
 * Guid, and makes it an ISource. All six values are set once in the constructor and never changed.
 * Equals and GetHashCode both use those six values, so equal instances hash alike. The nested
 * Serializer writes each value under a name and rebuilds the object through the constructor from
 * the same names.
 */
using System;
using UnityEngine.Assertions;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Teak.Engine
{
    public class TeakFileSource : ISource, IEquatable<ISource>
    {
        private readonly Guid _key;
        private readonly string _filename;
        private readonly int _startLine;
        private readonly int _startColumn;
        private readonly int _endLine;
        private readonly int _endColumn;

        /// <summary>
        /// Values are stored as given, with no check that the start comes before the end or that
        /// lines and columns are positive.
        /// </summary>
        public TeakFileSource(
            Guid key,
            string filename,
            int startLine,
            int startColumn,
            int endLine,
            int endColumn)
        {
            _key = key;
            _filename = filename;
            _startLine = startLine;
            _startColumn = startColumn;
            _endLine = endLine;
            _endColumn = endColumn;
        }

        public Guid AssetKey
        {
            get
            {
                return _key;
            }
        }

        public string Filename
        {
            get
            {
                return _filename;
            }
        }

        public int StartLine
        {
            get
            {
                return _startLine;
            }
        }

        public int StartColumn
        {
            get
            {
                return _startColumn;
            }
        }

        public int EndLine
        {
            get
            {
                return _endLine;
            }
        }

        public int EndColumn
        {
            get
            {
                return _endColumn;
            }
        }

        public override int GetHashCode()
        {
            // 17 * 23 folds to the constant 391. Each later step adds one field's hash to the
            // running value and multiplies by 23, so the order of the fields changes the result.
            int hash = unchecked(17 * 23);
            int keyHash = (hash + _key.GetHashCode()) * 23;
            // If _filename is null, keyHash + null is null and the ?? turns the whole sum into 0.
            // The key's contribution is then dropped, and the hash depends only on the four line
            // and column values.
            int filenameHash = ((keyHash + _filename?.GetHashCode()) ?? 0) * 23;
            int startLineHash = (filenameHash + _startLine.GetHashCode()) * 23;
            int startColumnHash =  (startLineHash + _startColumn.GetHashCode()) * 23;
            int endLineHash = (startColumnHash + _endLine.GetHashCode()) * 23;
            return endLineHash + _endColumn.GetHashCode();
        }

        public override bool Equals(object other)
        {
            // Routes to the typed overload; an object that is not a TeakFileSource, or null, casts
            // to null and compares unequal.
            return Equals(other as TeakFileSource);
        }

        public bool Equals(ISource other)
        {
            // A TeakGraphSource or TeakSystemSource is never equal to this, even with the same
            // asset key, because the cast yields null.
            return Equals(other as TeakFileSource);
        }

        public bool Equals(TeakFileSource other)
        {
            // Compares the same six values that GetHashCode mixes. Filenames use string ==, which
            // compares by content, so a null filename matches only another null.
            return other != null &&
                other.AssetKey == AssetKey &&
                other.Filename == Filename &&
                other.StartLine == StartLine &&
                other.StartColumn == StartColumn &&
                other.EndLine == EndLine &&
                other.EndColumn == EndColumn;
        }

        public override string ToString()
        {
            return string.Format("{0} line {1}, col {2}-{3}",
                _filename, _startLine, _startColumn, _endColumn);
        }

        public class Serializer : ModestTree.Util.Serializer<TeakFileSource>
        {
            public override void SerializeConstructor(TeakFileSource value, ISerializationWriter writer)
            {
                // Each key written here must match the name read back in DeserializeConstructor;
                // the asset key goes under "FileKey".
                writer.Write("FileKey", value._key);
                writer.Write("Filename", value._filename);
                writer.Write("StartLine", value._startLine);
                writer.Write("StartColumn", value._startColumn);
                writer.Write("EndLine", value._endLine);
                writer.Write("EndColumn", value._endColumn);
            }

            public override TeakFileSource DeserializeConstructor(int version, ISerializationReader reader)
            {
                // Values are read in constructor parameter order, and the version argument is not
                // consulted.
                return new TeakFileSource(
                    reader.Read<Guid>("FileKey"),
                    reader.Read<string>("Filename"),
                    reader.Read<int>("StartLine"),
                    reader.Read<int>("StartColumn"),
                    reader.Read<int>("EndLine"),
                    reader.Read<int>("EndColumn"));
            }
        }
    }
}
