namespace ModestTree.Util
{
    public static class MathUtil
    {
        /// <summary>
        /// The remainder of value by divisor, always in 0..divisor-1 (Mod(-1, 5) is 4), so an index
        /// stepped past either end wraps round.
        /// </summary>
        public static int Mod(int value, int divisor)
        {
            var result = value % divisor;
            return result < 0 ? result + divisor : result;
        }
    }
}
