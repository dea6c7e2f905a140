namespace ModestTree.Util
{
    public static class ArrayUtils
    {
        /// <summary>
        /// Sets every element of the array to the value, e.g. clearing a pixel buffer to one colour.
        /// </summary>
        public static void MemorySet<T>(T[] array, T value)
        {
            System.Array.Fill(array, value);
        }
    }
}
