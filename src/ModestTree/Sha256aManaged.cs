/*
 * Wraps a native SHA-256 library named sha256a. Sha256Native declares its four entry points.
 * Sha256Context owns one native context pointer: the constructor creates it, the Update overloads
 * feed it bytes, and Dispose or the finalizer frees it. GetHashForString shows the order of calls:
 * create a context, update it with UTF-8 bytes, take the final hash, then format it as lowercase
 * hex.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ModestTree
{
    class Sha256Native
    {
        [DllImport("sha256a")]
        public static extern System.IntPtr sha256a_initialize_context();

        [DllImport("sha256a")]
        public static extern System.IntPtr sha256a_update(System.IntPtr context, System.IntPtr memory, long length);

        [DllImport("sha256a")]
        public static extern System.IntPtr sha256a_final(System.IntPtr context, System.IntPtr digest);

        [DllImport("sha256a")]
        public static extern void sha256a_free_context(System.IntPtr context);
    }

    public partial class Sha256Context : IDisposable {
        /// <summary>
        /// Native context handle, passed first to every Sha256Native call and reset to zero once
        /// freed.
        /// </summary>
        System.IntPtr _pointer;
        bool _disposed;

        public int DigestSizeBytes { get { return SHA256_DIGEST_SIZE; } }
        const int SHA256_DIGEST_SIZE = 32;

        public Sha256Context()
        {
            _pointer = Sha256Native.sha256a_initialize_context();
            // The constructor throws on a zero handle, so no instance is ever returned without a
            // context.
            if (_pointer == System.IntPtr.Zero) {
                throw new Exception("Failed to create new context for Sha256a");
            }
        }

        static readonly char[] _hexArray = "0123456789abcdef".ToCharArray();

        public static string GetHashForString(string data) {
            byte[] utf8Data = Encoding.UTF8.GetBytes(data);
            using (var context = new Sha256Context()) {
                context.Update(utf8Data, utf8Data.Length);
                return GetBase16StringFromBytes(context.GetFinalHash());
            }
        }

        public static string GetBase16StringFromBytes(byte[] hash)
        {
            // Each byte becomes two hex characters, high nibble first. For example, 0xA7 gives
            // index 10 ('a') and then index 7 ('7'), so a 32-byte digest yields 64 characters.
            var hexChars = new byte[hash.Length * 2];
            int j = 0;
            foreach (var b in hash) {
                hexChars[j] = (byte)_hexArray[(b >> 4) & 0xF];
                hexChars[j + 1] = (byte)_hexArray[b & 0xF];
                j += 2;
            }
            return Encoding.UTF8.GetString(hexChars);
        }

        public unsafe void Update(byte[] data, long length)
        {
            // fixed pins the array, so the garbage collector cannot move it while native code
            // reads through the pointer.
            fixed (byte* pData = data) {
                Sha256Native.sha256a_update(_pointer, (System.IntPtr)pData, length);
            }
        }

        public void UpdateUnsafe(IntPtr data, int length)
        {
            Sha256Native.sha256a_update(_pointer, data, length);
        }

        public void Update(IntPtr data, long length)
        {
            Sha256Native.sha256a_update(_pointer, data, length);
        }

        ~Sha256Context()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_disposed) {
                return;
            }

            // The flag is set first, so a later call from the finalizer or a second Dispose
            // returns early and the context is freed only once.
            _disposed = true;
            GC.SuppressFinalize(this);
            if (_pointer != System.IntPtr.Zero)
            {
                Sha256Native.sha256a_free_context(_pointer);
                _pointer = System.IntPtr.Zero;
            }
        }
    }
}
