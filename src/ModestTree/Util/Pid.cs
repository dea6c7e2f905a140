/*
 * Builds a stable id for a scene object out of the index of the load it came from and the path of
 * its transform, and gives that id value semantics. The bytes are the 4-byte load index followed
 * by the 16-byte MD5 hash of the UTF-8 path. Equality, hashing, ordering and the Base64 text form
 * used for saving all work on those bytes. A default Pid holds no bytes and is the same as Empty.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using System;
using System.Security.Cryptography;
using System.Text;

namespace ModestTree.Util
{
    public struct Pid : IComparable<Pid> // permanent sceneobject id
    {
        private static readonly MD5CryptoServiceProvider _serviceProvider = new MD5CryptoServiceProvider();
        private static readonly Pid _empty = new Pid();
        private byte[] _pathData;

        public Pid(int loadIndex, string transformPath)
        {
            var loadBytes = BitConverter.GetBytes(loadIndex);
            var stringBytes = Encoding.UTF8.GetBytes(transformPath);
            var hash = _serviceProvider.ComputeHash(stringBytes);
            // The load index comes first so that Index and ReplaceLoadIndex find it at offset 0,
            // in the machine's byte order as BitConverter writes it.
            _pathData = new byte[loadBytes.Length + hash.Length];
            Buffer.BlockCopy(loadBytes, 0, _pathData, 0, loadBytes.Length);
            Buffer.BlockCopy(hash, 0, _pathData, loadBytes.Length, hash.Length);
        }

        /// <summary>
        /// Keeps the given array itself rather than a copy, so changing the array afterwards
        /// changes this Pid's equality and hash.
        /// </summary>
        public Pid(byte[] bytes)
        {
            _pathData = bytes;
        }

        public static Pid Empty { get { return _empty; } }

        /// <summary>
        /// The load index held in the first 4 bytes; 0 for an empty Pid.
        /// </summary>
        public int Index
        {
            get { return _pathData == null || _pathData.Length < 4 ? 0 : BitConverter.ToInt32(_pathData, 0); }
        }

        /// <summary>
        /// The same transform path hash under another load index (a model loaded at another place).
        /// </summary>
        public static Pid ReplaceLoadIndex(Pid pid, int loadIndex)
        {
            var loadBytes = BitConverter.GetBytes(loadIndex);
            // The copy is at least 4 bytes long, so an Empty Pid becomes a 4-byte id holding only
            // the index. For a 20-byte Pid and load index 3, bytes 0 to 3 are overwritten with 3
            // and the 16 hash bytes are kept.
            var bytes = new byte[Math.Max(pid._pathData?.Length ?? 0, loadBytes.Length)];
            if (pid._pathData != null)
            {
                Buffer.BlockCopy(pid._pathData, 0, bytes, 0, pid._pathData.Length);
            }
            Buffer.BlockCopy(loadBytes, 0, bytes, 0, loadBytes.Length);
            return new Pid(bytes);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Pid))
            {
                return false;
            }

            var pid = (Pid)obj;

            return this == pid;
        }

        public override string ToString()
        {
            if (_pathData == null) { return string.Empty; }

            return Convert.ToBase64String(_pathData);
        }

        public override int GetHashCode()
        {
            if (_pathData == null || _pathData.Length == 0)
            {
                return 0;
            }
            Int32 result = 17;
            for (var i = 0; i < _pathData.Length; i += 4)
            {
                Int32 toHash = 0;
                for (var j = 0; j < 4; j++)
                {
                    if (i + j < _pathData.Length)
                    {
                        // Each group of four bytes is packed little-endian into one int, with a
                        // short last group padded with zeros, and folded in as result * 29 +
                        // group. For the bytes 1, 0, 0, 0 that gives 17 * 29 + 1 = 494; overflow
                        // wraps in the default unchecked context.
                        toHash = toHash | (_pathData[i + j] << (j * 8));
                    }
                }
                result = (result * 29) + toHash;
            }
            return result;
        }

        public static bool operator ==(Pid lhs, Pid rhs)
        {
            // Two null arrays count as equal because both lengths are null and the loop never
            // runs. A null array against an empty one is not equal, though both hash to 0.
            if (lhs._pathData?.Length != rhs._pathData?.Length) { return false; }
            for (var i = 0; i < lhs._pathData?.Length; i++)
            {
                if (lhs._pathData[i] != rhs._pathData[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(Pid lhs, Pid rhs)
        {
            return !(lhs == rhs);
        }

        // Ids are ordered by their saved form: a state's scene object changes are saved sorted.
        public int CompareTo(Pid other)
        {
            // This is ordinal order of the Base64 text, which does not always match the
            // byte-by-byte order of the data.
            return string.CompareOrdinal(ToString(), other.ToString());
        }

        public static Pid Parse(string input)
        {
            // Null or empty input gives Empty, matching the empty string ToString returns for it.
            // Any other text must be valid Base64, or FromBase64String throws a FormatException.
            if (string.IsNullOrEmpty(input)) { return Empty; }

            return new Pid(Convert.FromBase64String(input));
        }

        public class Serializer : PrimitiveSerializer<Pid>
        {
            public override void SerializeConstructor(ref Pid value, ISerializationWriter writer)
            {
                writer.WritePrimitive(value.ToString());
            }

            public override void DeserializeConstructor(out Pid value, int version, ISerializationReader reader)
            {
                value = Parse(reader.ReadPrimitive<string>());
            }
        }
    }
}
