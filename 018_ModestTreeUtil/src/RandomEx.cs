using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Random values for placeholders and test content.
    /// </summary>
    public static class RandomEx
    {
        /// <summary>
        /// An opaque colour with each channel drawn at random.
        /// </summary>
        public static Color NextColor()
        {
            return new Color(Random.value, Random.value, Random.value, 1f);
        }
    }
}
