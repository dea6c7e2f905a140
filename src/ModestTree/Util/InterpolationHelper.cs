/*
 * Turns linear progress into eased progress. Each function has one ease-in curve, and the ease-out
 * and ease-in-out forms are built from it by mirroring, so each curve is written only once.
 */
using System;

namespace ModestTree.Util
{
    /// <summary>
    /// Maps progress from 0 to 1 through an easing curve: the function gives the curve's shape,
    /// the type whether it eases in, out or both. Progress outside 0 to 1 is clamped.
    /// </summary>
    public static class InterpolationHelper
    {
        public static double Interpolate(InterpolationTypes type, InterpolationFunctions function, double t)
        {
            // Every curve gives 0 at 0 and 1 at 1, so clamping keeps results in that range and
            // keeps Circ's square root real.
            t = Math.Max(0, Math.Min(1, t));
            switch (type)
            {
                case InterpolationTypes.EaseIn:
                    return EaseIn(function, t);
                case InterpolationTypes.EaseOut:
                    // Ease-out is the ease-in curve turned end for end: for Quad at t = 0.25 it
                    // gives 1 - 0.75² = 0.4375.
                    return 1 - EaseIn(function, 1 - t);
                default:
                    // Every other type eases in over the first half and out over the second, each
                    // at half height: Quad gives 0.125 at 0.25 and 0.875 at 0.75.
                    return t < 0.5 ? EaseIn(function, 2 * t) / 2 : 1 - EaseIn(function, 2 - 2 * t) / 2;
            }
        }

        static double EaseIn(InterpolationFunctions function, double t)
        {
            switch (function)
            {
                case InterpolationFunctions.Linear:
                    return t;
                case InterpolationFunctions.Quad:
                    return t * t;
                case InterpolationFunctions.Cubic:
                    return t * t * t;
                case InterpolationFunctions.Quart:
                    return t * t * t * t;
                case InterpolationFunctions.Quint:
                    return t * t * t * t * t;
                case InterpolationFunctions.Sine:
                    return 1 - Math.Cos(t * Math.PI / 2);
                case InterpolationFunctions.Expo:
                    // Without the special case, t = 0 would give 2^-10 rather than 0.
                    return t == 0 ? 0 : Math.Pow(2, 10 * (t - 1));
                case InterpolationFunctions.Circ:
                    return 1 - Math.Sqrt(1 - t * t);
                default:
                    throw new NotSupportedException(function.ToString());
            }
        }
    }
}
