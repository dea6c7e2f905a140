/*
 * Immutable value type for a rectangle given by its center, size and rotation in radians. The
 * rotated corners are built from the center plus half-width and half-height steps along XAxis and
 * YAxis, while Left, Right, Top and Bottom use only the center and size. Hit testing maps a point
 * into the rectangle's own frame, where (0,0) is BottomLeft and (1,1) is TopRight. Equality and
 * hashing both use the four stored values.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public struct FlatRectTransform
    {
        float _width;
        float _height;
        Vector2 _center;
        float _rotationRadians;

        public FlatRectTransform(Vector2 center, float width, float height, float rotationRadians)
        {
            _center = center;
            _width = width;
            _height = height;
            _rotationRadians = rotationRadians;
        }

        public float RotationRadians
        {
            get
            {
                return _rotationRadians;
            }
        }

        public float Width
        {
            get
            {
                return _width;
            }
        }

        public float Height
        {
            get
            {
                return _height;
            }
        }

        public Vector2 Center
        {
            get
            {
                return _center;
            }
        }

        /// <summary>
        /// Unit vector along the rectangle's width: (1,0) at rotation 0 and (0,1) at π/2.
        /// </summary>
        public Vector2 XAxis
        {
            get
            {
                return new Vector2(Mathf.Cos(_rotationRadians), Mathf.Sin(_rotationRadians));
            }
        }

        /// <summary>
        /// XAxis turned a quarter turn counterclockwise, so the two axes stay perpendicular; it is
        /// (0,1) at rotation 0.
        /// </summary>
        public Vector2 YAxis
        {
            get
            {
                return new Vector2(-Mathf.Sin(_rotationRadians), Mathf.Cos(_rotationRadians));
            }
        }

        /// <summary>
        /// Built from the center and width alone, so rotation never enters Left, Right, Top or
        /// Bottom.
        /// </summary>
        public float Left
        {
            get
            {
                return _center.x - _width/2;
            }
        }

        public float Right
        {
            get
            {
                return _center.x + _width/2;
            }
        }

        /// <summary>
        /// Example: center (0,0), width 4, height 2 gives (-2,-1) at rotation 0; at π/2 the axes
        /// become (0,1) and (-1,0), so it is (1,-2).
        /// </summary>
        public Vector2 BottomLeft
        {
            get
            {
                return _center - _width/2*XAxis - _height/2*YAxis;
            }
        }

        public Vector2 BottomRight
        {
            get
            {
                return _center + _width/2*XAxis - _height/2*YAxis;
            }
        }

        public float Top
        {
            get
            {
                return _center.y + _height/2;
            }
        }

        public float Bottom
        {
            get
            {
                return _center.y - _height/2;
            }
        }

        public Vector2 TopLeft
        {
            get
            {
                return _center - _width/2*XAxis + _height/2*YAxis;
            }
        }

        public Vector2 TopRight
        {
            get
            {
                return _center + _width/2*XAxis + _height/2*YAxis;
            }
        }

        public Vector2 Size
        {
            get
            {
                return new Vector2(_width, _height);
            }
        }

        /// <summary>
        /// Inclusive on every edge, so border points count as inside. With zero width or height the
        /// division gives infinity or NaN, and the test fails for every point.
        /// </summary>
        public bool Contains(Vector2 position)
        {
            var localPos = GetNormalizedLocalPosition(position);
            return localPos.x >= 0 && localPos.x <= 1 && localPos.y >= 0 && localPos.y <= 1;
        }

        public Vector2 GetNormalizedLocalPosition(Vector2 position)
        {
            // Rotating the offset by the negative angle projects it onto XAxis and YAxis, giving
            // distances along the width and height measured from BottomLeft.
            var angle = -_rotationRadians;
            var corner = position - BottomLeft;
            var rotCorner = new Vector2(
                corner.x*Mathf.Cos(angle) - corner.y*Mathf.Sin(angle), corner.x*Mathf.Sin(angle) + corner.y*Mathf.Cos(angle));

            // Dividing by size normalizes. Example: center (0,0), size 4x2, rotation π/2 and point
            // (0,0) give offset (-1,2), rotated (2,1), result (0.5,0.5).
            return new Vector2(rotCorner.x/_width, rotCorner.y/_height);
        }

        public static bool operator ==(FlatRectTransform r1, FlatRectTransform r2)
        {
            return r1.Width == r2.Width && r1.Height == r2.Height
                && r1.Center == r2.Center
                && r1.RotationRadians == r2.RotationRadians;
        }

        public static bool operator !=(FlatRectTransform r1, FlatRectTransform r2)
        {
            return !(r1 == r2);
        }

        public override int GetHashCode()
        {
            // Mixes the same four values that == compares, in the order rotation, width, height,
            // center, using a 17 seed and a multiply-by-29 step.
            return (((17 * 29 + RotationRadians.GetHashCode()) * 29 + Width.GetHashCode()) * 29 + Height.GetHashCode()) * 29 + Center.GetHashCode();
        }

        public override bool Equals(object other)
        {
            // For any argument that is not a FlatRectTransform, including null, the type test
            // returns false before the cast runs.
            return other is FlatRectTransform && (FlatRectTransform)other == this;
        }

        public bool Equals(FlatRectTransform other)
        {
            return other == this;
        }
    }
}
