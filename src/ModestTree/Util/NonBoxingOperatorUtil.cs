using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Compares values of a generic type without boxing value types (unlike object.Equals).
    /// </summary>
    public static class NonBoxingOperatorUtil<T>
    {
        public static bool IsEqual(T left, T right)
        {
            return EqualityComparer<T>.Default.Equals(left, right);
        }
    }
}
