/*
 * Integer rectangle stored as a top-left corner and a size, with y growing downward. Bottom is Top
 * plus Height and Right is Left plus Width, so (10, 20, 30, 40) gives Right 40 and Bottom 60.
 * Equality compares corner and size, and the hash uses only values derived from those, so equal
 * rects hash alike.
 */
using System;
using UnityEngine;

namespace ModestTree.Util
{
    // Same concept as unity's built in Rect class
    // except allows for use of ints instead of floats
    //
    // Follows the same convention as IntRect, but is measured from top-left,
    // since that's how rectangles work in 2D space normally.
    [Serializable]
    public struct IntGuiRect
    {
        /// <summary>
        /// All-zero rect at the origin, shared as a read-only static.
        /// </summary>
        public static readonly IntGuiRect Zero = new IntGuiRect(0, 0, 0, 0);

        IntVector2 _topLeft;
        IntVector2 _size;

        public IntGuiRect(int left, int top, int width, int height) {
            _topLeft = new IntVector2(left, top);
            _size = new IntVector2(width, height);
        }

        public IntGuiRect(IntVector2 topLeft, IntVector2 size) {
            _topLeft = topLeft;
            _size = size;
        }

        public IntVector2 TopLeft {
            get {
                return _topLeft;
            }
        }

        public int Width {
            get {
                return _size.x;
            }
        }

        public int Height {
            get {
                return _size.y;
            }
        }

        public IntVector2 Size {
            get {
                return _size;
            }
        }

        public int Left
        {
            get
            {
                return _topLeft.x;
            }
        }

        /// <summary>
        /// Right and Bottom are corner plus size, computed on each read.
        /// </summary>
        public int Right
        {
            get
            {
                return _topLeft.x + _size.x;
            }
        }

        public int Top
        {
            get
            {
                return _topLeft.y;
            }
        }

        public int Bottom
        {
            get
            {
                return _topLeft.y + _size.y;
            }
        }

        /// <summary>
        /// Compares both IntVector2 parts with their own == operator.
        /// </summary>
        public static bool operator ==(IntGuiRect v1, IntGuiRect v2)
        {
            return (v1.TopLeft == v2.TopLeft && v1.Size == v2.Size);
        }

        public static bool operator !=(IntGuiRect v1, IntGuiRect v2)
        {
            return !(v1 == v2);
        }

        public override string ToString()
        {
            return string.Format("(Left:{0}, Right:{1}, Top:{2}, Bottom:{3})",
                this.Left, this.Right, this.Top, this.Bottom );
        }

        /// <summary>
        /// unchecked lets the 17/29 multiply-add wrap instead of throwing in overflow-checked
        /// builds.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = 17;
                // Bottom together with Height recovers Top, so hashing Bottom stays consistent
                // with == on corner and size.
                result = result * 29 + this.Left.GetHashCode();
                result = result * 29 + this.Bottom.GetHashCode();
                result = result * 29 + this.Width.GetHashCode();
                result = result * 29 + this.Height.GetHashCode();
                return result;
            }
        }

        public override bool Equals(object other)
        {
            // Null or any other type returns false, while a boxed IntGuiRect is unboxed and
            // compared with ==.
            return other is IntGuiRect && (IntGuiRect)other == this;
        }

        public bool Equals(IntGuiRect other)
        {
            return other == this;
        }
    }
}
