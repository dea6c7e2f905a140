/*
 * Integer rectangle stored as a bottom-left corner and a size, with y growing upward, so Top is
 * Bottom plus Height. The other corners and edges are derived from those two fields on each read.
 * Intersects and point Contains treat edges as inside, while rect Contains requires a strict
 * interior, so the tests differ at shared borders. Equality and hashing follow the same
 * corner-and-size scheme as IntGuiRect.
 */
using System;
using UnityEngine;

namespace ModestTree.Util
{
    // Same concept as unity's built in Rect class
    // except uses ints instead of floats.
    [Serializable]
    public struct IntRect
    {
        public static readonly IntRect Zero = new IntRect(0, 0, 0, 0);

        IntVector2 _bottomLeft;
        IntVector2 _size;

        public IntRect(int left, int bottom, int width, int height) {
            _bottomLeft = new IntVector2(left, bottom);
            _size = new IntVector2(width, height);
        }

        public IntRect(IntVector2 bottomLeft, IntVector2 size) {
            _bottomLeft = bottomLeft;
            _size = size;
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

        public IntVector2 BottomRight {
            get {
                return _bottomLeft + IntVector2.Right * _size.x;
            }
        }

        public IntVector2 TopLeft {
            get {
                return _bottomLeft + IntVector2.Up * _size.y;
            }
        }

        public IntVector2 TopRight {
            get {
                return _bottomLeft + _size;
            }
        }

        public IntVector2 BottomLeft {
            get {
                return _bottomLeft;
            }
        }

        public int Left
        {
            get
            {
                return _bottomLeft.x;
            }
        }

        public int Right
        {
            get
            {
                return _bottomLeft.x + _size.x;
            }
        }

        public int Top
        {
            get
            {
                return _bottomLeft.y + _size.y;
            }
        }

        public int Bottom
        {
            get
            {
                return _bottomLeft.y;
            }
        }

        public Vector2 Center
        {
            get
            {
                // Half the size is added as floats, so odd sizes give half-unit centers: corner
                // (0,0) with size (3,4) gives (1.5, 2).
                return _bottomLeft.ToVector2() + 0.5f * _size;
            }
        }

        /// <summary>
        /// Inclusive on every edge, so touching rects count: (0,0,2,2) and (2,0,2,2) meet at x = 2
        /// and return true.
        /// </summary>
        public bool Intersects(IntRect that)
        {
            return this.Right >= that.Left
                && this.Bottom <= that.Top
                && this.Top >= that.Bottom
                && this.Left <= that.Right;
        }

        /// <summary>
        /// Strict on every side, so a rect never contains itself or an inner rect that shares an
        /// edge with it.
        /// </summary>
        public bool Contains(IntRect that)
        {
            return that.Left > this.Left
                && that.Right < this.Right
                && that.Top < this.Top
                && that.Bottom > this.Bottom;
        }

        /// <summary>
        /// Inclusive bounds: for (0,0,2,2), every point with x and y in 0..2, including (2,2), is
        /// inside.
        /// </summary>
        public bool Contains(IntVector2 point)
        {
            return point.x >= this.Left && point.x <= this.Right
                && point.y >= this.Bottom && point.y <= this.Top;
        }

        /// <summary>
        /// Compares the stored corner and size, not the derived edges.
        /// </summary>
        public static bool operator ==(IntRect v1, IntRect v2)
        {
            return (v1.BottomLeft == v2.BottomLeft && v1.Size == v2.Size);
        }

        public static bool operator !=(IntRect v1, IntRect v2)
        {
            return !(v1 == v2);
        }

        public override string ToString()
        {
            return string.Format("(Left:{0}, Right:{1}, Top:{2}, Bottom:{3})",
                this.Left, this.Right, this.Top, this.Bottom );
        }

        /// <summary>
        /// Left and Bottom are the stored corner here, so the hash reads exactly the fields ==
        /// compares, and unchecked allows wraparound.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int result = 17;
                result = result * 29 + this.Left.GetHashCode();
                result = result * 29 + this.Bottom.GetHashCode();
                result = result * 29 + this.Width.GetHashCode();
                result = result * 29 + this.Height.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Null or another type gives false.
        /// </summary>
        public override bool Equals(object other)
        {
            return other is IntRect && (IntRect)other == this;
        }

        public bool Equals(IntRect other)
        {
            return other == this;
        }
    }
}
