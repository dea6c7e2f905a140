/*
 * Combines integer hash codes by repeated multiply-and-add from a fixed seed, so the result
 * depends on input order.
 */
namespace ModestTree.Common
{
    public static class HashCodeUtil
    {
        public static int Combine(params int[] hashCodes)
        {
            int seedHashCode = 310148055;
            foreach (int s in hashCodes) {
                // Combine(a, b) equals AppendHashCode(Combine(a), b). Overflow wraps under default
                // unchecked arithmetic.
                seedHashCode = seedHashCode * -1521134295 + s;
            }
            return seedHashCode;
        }

        public static int AppendHashCode(int hashCode, params int[] hashCodes)
        {
            foreach (int s in hashCodes)
            {
                hashCode = hashCode * -1521134295 + s;
            }
            return hashCode;
        }
    }
}
