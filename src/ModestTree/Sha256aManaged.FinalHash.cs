namespace ModestTree
{
    public partial class Sha256Context
    {
        /// <summary>
        /// Finishes the hash of everything given to Update and returns its 32-byte digest.
        /// </summary>
        public unsafe byte[] GetFinalHash()
        {
            var digest = new byte[SHA256_DIGEST_SIZE];

            fixed (byte* pDigest = digest)
            {
                Sha256Native.sha256a_final(_pointer, (System.IntPtr)pDigest);
            }

            return digest;
        }
    }
}
