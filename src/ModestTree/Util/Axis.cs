/*
 * Axis and direction enums, each with an explicit None member.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public enum Axis
    {
        X,
        Y,
        Z,
        /// <summary>
        /// Count is 3, the number of real axes before it; None is 4.
        /// </summary>
        Count,
        None,
    }

    public enum AxisDirection
    {
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ,
        None
    }

    public enum AxisDirection2d
    {
        /// <summary>
        /// None is first here, so it is the default value, unlike the other two enums.
        /// </summary>
        None,
        Left,
        Right,
        Up,
        Down
    }
}
