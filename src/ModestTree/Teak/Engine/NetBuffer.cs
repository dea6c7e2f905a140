/*
 * Serialises bools, ints, floats, doubles and strings into a byte array and reads them back in
 * write order. Writes always append after the current length, while reads start at the byte the
 * position rounds up to and move the position past what they read. Length and position are
 * independent, so one buffer can be filled and then read from Position 0. Byte order is
 * BitConverter's, that of the running machine.
 */
using System;
using System.Text;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// A growable buffer of written values read back in the same order. Positions and lengths are
    /// counted in bits; every value takes whole bytes (a bool one byte, a string its UTF-8 length
    /// as an int and then its bytes).
    /// </summary>
    public class NetBuffer
    {
        /// <summary>
        /// Starts at 16 bytes and at least doubles whenever it grows.
        /// </summary>
        byte[] _data = new byte[16];
        int _lengthBits;
        long _position;

        public int LengthBits
        {
            get { return _lengthBits; }
            set
            {
                // Setting the length only ensures room. Shortening leaves the old bytes in _data,
                // and lengthening exposes whatever bytes _data holds there.
                EnsureCapacity(value);
                _lengthBits = value;
            }
        }

        public int LengthBytes
        {
            // Rounds up, so 9 bits count as 2 bytes.
            get { return (_lengthBits + 7) / 8; }
            set { LengthBits = value * 8; }
        }

        /// <summary>
        /// The read position, in bits.
        /// </summary>
        public long Position
        {
            get { return _position; }
            // Not checked against the length here; ReadBytes checks it on each read.
            set { _position = value; }
        }

        public void Write(bool value)
        {
            WriteBytes(new[] { value ? (byte)1 : (byte)0 });
        }

        public void Write(int value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }

        public void Write(float value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }

        public void Write(double value)
        {
            WriteBytes(BitConverter.GetBytes(value));
        }

        public void Write(string value)
        {
            if (value == null)
            {
                // A null string is written as length -1 with no bytes, which ReadString gives back
                // as null; "" is written as length 0.
                Write(-1);
                return;
            }

            var bytes = Encoding.UTF8.GetBytes(value);
            Write(bytes.Length);
            WriteBytes(bytes);
        }

        public bool ReadBoolean()
        {
            return ReadBytes(1)[0] != 0;
        }

        public int ReadInt32()
        {
            return BitConverter.ToInt32(ReadBytes(4), 0);
        }

        public float ReadFloat()
        {
            return BitConverter.ToSingle(ReadBytes(4), 0);
        }

        public double ReadDouble()
        {
            return BitConverter.ToDouble(ReadBytes(8), 0);
        }

        public string ReadString()
        {
            var length = ReadInt32();

            if (length < 0)
            {
                return null;
            }

            return Encoding.UTF8.GetString(ReadBytes(length));
        }

        void WriteBytes(byte[] bytes)
        {
            // Appends at the first whole byte after the length, so a length of 10 bits starts the
            // next write at byte 2.
            var start = LengthBytes;
            EnsureCapacity((start + bytes.Length) * 8);
            Buffer.BlockCopy(bytes, 0, _data, start, bytes.Length);
            _lengthBits = (start + bytes.Length) * 8;
        }

        byte[] ReadBytes(int count)
        {
            // Rounds the position up to a byte, so position 9 reads from byte 2.
            var start = (int)((_position + 7) / 8);

            if (start + count > LengthBytes)
            {
                // Throws before copying, leaving the position unchanged.
                throw new InvalidOperationException(
                    "Read past the end of the buffer ({0} bytes at byte {1} of {2})".Fmt(count, start, LengthBytes));
            }

            var result = new byte[count];
            Buffer.BlockCopy(_data, start, result, 0, count);
            // The product is computed as a long.
            _position = (start + count) * 8L;
            return result;
        }

        void EnsureCapacity(int bits)
        {
            var bytes = (bits + 7) / 8;

            if (bytes > _data.Length)
            {
                // Grows to the larger of the needed size and double the current one: from 16
                // bytes, needing 20 gives 32, while needing 40 gives 40.
                Array.Resize(ref _data, Math.Max(bytes, _data.Length * 2));
            }
        }
    }
}
