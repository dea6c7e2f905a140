/*
 * An integer pair with component access by index, conversions to and from Vector2, the arithmetic
 * that grid code needs, and value equality. Equality, ==, != and the hash all compare both
 * components, so two vectors with the same x and y are interchangeable as dictionary keys.
 */
using System;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// A 2-D vector of whole numbers: pixel positions, sizes, grid cells.
    /// </summary>
    [Serializable]
    public struct IntVector2 : IEquatable<IntVector2>
    {
        /// <summary>
        /// Public, so Unity's serializer stores them with the struct and callers can set either
        /// component in place.
        /// </summary>
        public int x;
        public int y;

        public IntVector2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// The component by index, as Vector2 gives it: 0 is x, 1 is y.
        /// </summary>
        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    // Any index other than 0 or 1 throws, for reads and writes alike, rather than
                    // being clamped.
                    default: throw new IndexOutOfRangeException("Invalid IntVector2 index " + index);
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new IndexOutOfRangeException("Invalid IntVector2 index " + index);
                }
            }
        }

        public static IntVector2 Zero
        {
            get { return new IntVector2(0, 0); }
        }

        public static IntVector2 Up
        {
            get { return new IntVector2(0, 1); }
        }

        public static IntVector2 Right
        {
            get { return new IntVector2(1, 0); }
        }

        /// <summary>
        /// Rounds each component up, so a fractional pixel size never shrinks: (1.2, -1.7) gives
        /// (2, -1).
        /// </summary>
        public static IntVector2 FromVector2Ceil(Vector2 value)
        {
            return new IntVector2(Mathf.CeilToInt(value.x), Mathf.CeilToInt(value.y));
        }

        /// <summary>
        /// Mathf.RoundToInt sends halves to the even neighbour: (2.5, 3.5) gives (2, 4).
        /// </summary>
        public static IntVector2 FromVector2Rounded(Vector2 value)
        {
            return new IntVector2(Mathf.RoundToInt(value.x), Mathf.RoundToInt(value.y));
        }

        public Vector2 ToVector2()
        {
            return new Vector2(x, y);
        }

        /// <summary>
        /// Scaling by a float leaves the integer grid, so the result is a Vector2, and only the
        /// float-on-the-left form exists.
        /// </summary>
        public static Vector2 operator *(float factor, IntVector2 value)
        {
            return new Vector2(factor * value.x, factor * value.y);
        }

        /// <summary>
        /// Sums, differences and products are unchecked int arithmetic, so results beyond the int
        /// range wrap around instead of throwing.
        /// </summary>
        public static IntVector2 operator +(IntVector2 left, IntVector2 right)
        {
            return new IntVector2(left.x + right.x, left.y + right.y);
        }

        public static IntVector2 operator -(IntVector2 left, IntVector2 right)
        {
            return new IntVector2(left.x - right.x, left.y - right.y);
        }

        public static IntVector2 operator *(IntVector2 value, int factor)
        {
            return new IntVector2(value.x * factor, value.y * factor);
        }

        public static bool operator ==(IntVector2 left, IntVector2 right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(IntVector2 left, IntVector2 right)
        {
            return !left.Equals(right);
        }

        public bool Equals(IntVector2 other)
        {
            return x == other.x && y == other.y;
        }

        public override bool Equals(object obj)
        {
            return obj is IntVector2 other && Equals(other);
        }

        /// <summary>
        /// HashCode.Combine is seeded per process, so the hash suits dictionaries but should not be
        /// stored.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }

        public override string ToString()
        {
            // Gives text such as (3, -4).
            return string.Format("({0}, {1})", x, y);
        }
    }
}
