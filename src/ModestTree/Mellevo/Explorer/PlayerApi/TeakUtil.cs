/*
 * Exposes helper functions to Teak scripts: timed waits and message boxes that resolve at once
 * when the VM ignores animations or user input, list and array builders, console logging raised
 * through an event, and alignment of transforms. Every Align overload builds a local-to-world
 * matrix, from a transform, a position and rotation, a ray, or a matrix passed in, and hands the
 * mapped position and rotation to SetWorld. The GetDefault methods supply starting values for the
 * same spaces, and the Validate methods replace NaN or degenerate values with fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakUtil
    {
        /// <summary>
        /// Shows the popup for MessageBox; it is set once in the constructor.
        /// </summary>
        readonly ICommonPopupHandler _commonPopupHandler;

        public TeakUtil(ICommonPopupHandler commonPopupHandler)
        {
            _commonPopupHandler = commonPopupHandler;
        }

        /// <summary>
        /// Raised by Log; when no handler is attached, Log drops the message.
        /// </summary>
        public event Action<ConsoleMessageArgs> ConsoleMessageAdded;

        /// <summary>
        /// When the VM ignores animations, the wait is skipped by returning an already completed
        /// awaitable; otherwise a handler is built from the shared static factory with the
        /// requested total seconds.
        /// </summary>
        [TeakCoroutine]
        public ITeakAwaitable WaitForSeconds
        (
            [TeakAutoParameter]TeakVm vm,

            [TeakAttribute("Default", 0F)]
            float seconds
        )
        {
            if (vm.IsIgnoringAnimations)
            {
                return TeakAwaitable.Completed;
            }

            return TeakStaticHelper.Instance.WaitForSecondsHandlerFactory.Create(new WaitForSecondsHandler.Args
            {
                TotalSeconds = seconds,
            });
        }

        /// <summary>
        /// Returns a completed task at once when the VM ignores user input; otherwise the task
        /// finishes with the popup handler's task, and the cancellation token is passed through to
        /// it.
        /// </summary>
        [TeakCoroutine]
        public Task MessageBox([TeakAutoParameter]TeakVm vm, [TeakAutoParameter] CancellationToken cancel, string title, string message)
        {
            if (vm.IsIgnoringUserInput)
            {
                return Task.CompletedTask;
            }

            return _commonPopupHandler.DisplayMessageAsync(title, message, cancel);
        }

        /// <summary>
        /// Copies items into a new list; the params form lets scripts pass any count, including
        /// none.
        /// </summary>
        public List<T> CreateList<T>(params T[] items)
        {
            return new List<T>(items);
        }

        /// <summary>
        /// Returns the params array itself, not a copy.
        /// </summary>
        public T[] CreateArray<T>(params T[] items)
        {
            return items;
        }

        /// <summary>
        /// Source records the VM's stack trace at the call, and a null message is written as the
        /// text "&lt;null&gt;".
        /// </summary>
        public void Log([TeakAutoParameter]TeakVm vm, object message)
        {
            if (ConsoleMessageAdded != null)
            {
                ConsoleMessageAdded(new ConsoleMessageArgs { Source = vm.GetStackTrace(), Text = message?.ToString() ?? "<null>" });
            }
        }

        public TeakFork GetCurrentFork([TeakAutoParameter]TeakVm vm)
        {
            return vm.Fork;
        }

        /// <summary>
        /// Places target at position and rotation expressed in relativeSpace around relativeTo.
        /// Example: with GlobalDelta and relativeTo at (1,2,3), position (0,1,0) maps to world
        /// (1,3,3), and the rotation is unchanged because the frame's rotation is identity. The
        /// TeakHint strings name the expressions used for default values and the gizmo frame.
        /// </summary>
        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(relativeTo, relativeSpace)")]
        public static void Align
        (
            ITeakTransform target,

            [TeakAttribute("Position")]
            [TeakHint("Default", "TeakUtil.GetDefaultPosition(relativeTo, relativeSpace)")]
            Vector3 position,

            [TeakAttribute("Rotation")]
            [TeakHint("Default", "TeakUtil.GetDefaultRotation(relativeTo, relativeSpace)")]
            Quaternion rotation,

            ITeakTransform relativeTo,

            [TeakAttribute("GizmoRefreshRequired")]
            [TeakHint("Default", nameof(TeakSpaces) + "." + nameof(TeakSpaces.GlobalAbsolute))]
            TeakSpaces relativeSpace
        )
        {
            var matrix = GetLocalToWorld(relativeTo, relativeSpace);
            // Position goes through the full matrix, while rotation is premultiplied by only the
            // matrix's rotation part.
            target.SetWorld(matrix.MultiplyPoint3x4(position), matrix.rotation * rotation);
        }

        /// <summary>
        /// Same as the transform overload, but the frame comes from an explicit position and
        /// rotation, so each Local space gives the same result as its Global counterpart.
        /// </summary>
        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(relativeToPosition, relativeToRotation, relativeSpace)")]
        public static void Align
        (
            ITeakTransform target,

            [TeakAttribute("Position")]
            [TeakHint("Default", "TeakUtil.GetDefaultPosition(relativeToPosition, relativeSpace)")]
            Vector3 position,

            [TeakAttribute("Rotation")]
            [TeakHint("Default", "TeakUtil.GetDefaultRotation(relativeToRotation, relativeSpace)")]
            Quaternion rotation,

            [TeakHint("Default", "Vector3.zero")]
            [TeakAttribute("GizmoRefreshRequired")]
            Vector3 relativeToPosition,

            [TeakHint("Default", "Quaternion.identity")]
            [TeakAttribute("GizmoRefreshRequired")]
            Quaternion relativeToRotation,

            [TeakAttribute("GizmoRefreshRequired")]
            [TeakHint("Default", nameof(TeakSpaces) + "." + nameof(TeakSpaces.GlobalAbsolute))]
            TeakSpaces relativeSpace
        )
        {
            var matrix = GetLocalToWorld(relativeToPosition, relativeToRotation, relativeSpace);
            target.SetWorld(matrix.MultiplyPoint3x4(position), matrix.rotation * rotation);
        }

        /// <summary>
        /// The frame's origin is the ray origin, and it is oriented so that forward follows the ray
        /// direction and up follows relativeToUpDirection; this overload carries no Teak attributes
        /// or hints.
        /// </summary>
        public static void Align
        (
            ITeakTransform target,
            Vector3 position,
            Quaternion rotation,
            Ray relativeToRay,
            Vector3 relativeToUpDirection,
            TeakSpaces relativeSpace
        )
        {
            var relativeToRotation = Quaternion.LookRotation(relativeToRay.direction, relativeToUpDirection);
            var matrix = GetLocalToWorld(relativeToRay.origin, relativeToRotation, relativeSpace);
            target.SetWorld(matrix.MultiplyPoint3x4(position), matrix.rotation * rotation);
        }

        /// <summary>
        /// Uses the caller's matrix directly; the default zero and identity place target at the
        /// matrix's origin with the matrix's rotation.
        /// </summary>
        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "matrix")]
        public static void Align
        (
            ITeakTransform target,

            [TeakAttribute("Position")]
            [TeakHint("Default", nameof(Vector3) + "." + nameof(Vector3.zero))]
            Vector3 position,

            [TeakAttribute("Rotation")]
            [TeakHint("Default", nameof(Quaternion) + "." + nameof(Quaternion.identity))]
            Quaternion rotation,

            [TeakAttribute("GizmoRefreshRequired")]
            Matrix4x4 matrix
        )
        {
            target.SetWorld(matrix.MultiplyPoint3x4(position), matrix.rotation * rotation);
        }

        /// <summary>
        /// Builds the frame for space around target. Local spaces read target.Parent.LocalToGlobal,
        /// so they need a non-null Parent. Delta spaces translate without rotating, Relative spaces
        /// translate and rotate, and any other value throws.
        /// </summary>
        public static Matrix4x4 GetLocalToWorld(ITeakTransform target, TeakSpaces space)
        {
            switch (space)
            {
                case TeakSpaces.GlobalAbsolute:
                {
                    return Matrix4x4.identity;
                }
                case TeakSpaces.GlobalDelta:
                {
                    return Matrix4x4.TRS(target.Position, Quaternion.identity, Vector3.one);
                }
                case TeakSpaces.GlobalRelative:
                {
                    return Matrix4x4.TRS(target.Position, target.Rotation, Vector3.one);
                }
                case TeakSpaces.LocalAbsolute:
                {
                    return target.Parent.LocalToGlobal;
                }
                case TeakSpaces.LocalDelta:
                {
                    // The parent frame is applied first, then the local offset, so the result sits
                    // at the target's world position with the parent's orientation.
                    return target.Parent.LocalToGlobal * Matrix4x4.TRS(target.LocalPosition, Quaternion.identity, Vector3.one);
                }
                case TeakSpaces.LocalRelative:
                {
                    return target.Parent.LocalToGlobal * Matrix4x4.TRS(target.LocalPosition, target.LocalRotation, Vector3.one);
                }
                default:
                {
                    throw Assert.CreateException($"invalid space '{space}'");
                }
            }
        }

        /// <summary>
        /// With no parent to read, Local spaces collapse onto their Global counterparts: Absolute
        /// gives identity, Delta a pure translation, and Relative a translation plus rotation.
        /// </summary>
        public static Matrix4x4 GetLocalToWorld(Vector3 position, Quaternion rotation, TeakSpaces space)
        {
            switch (space)
            {
                case TeakSpaces.GlobalAbsolute:
                case TeakSpaces.LocalAbsolute:
                {
                    return Matrix4x4.identity;
                }
                case TeakSpaces.GlobalDelta:
                case TeakSpaces.LocalDelta:
                {
                    return Matrix4x4.TRS(position, Quaternion.identity, Vector3.one);
                }
                case TeakSpaces.GlobalRelative:
                case TeakSpaces.LocalRelative:
                {
                    return Matrix4x4.TRS(position, rotation, Vector3.one);
                }
                default:
                {
                    throw Assert.CreateException($"invalid space '{space}'");
                }
            }
        }

        /// <summary>
        /// In every space the default leaves the target where it is: Absolute spaces return the
        /// current world or local position against an identity or parent frame, and offset spaces
        /// return zero because their frame already sits at the target.
        /// </summary>
        public static Vector3 GetDefaultPosition(ITeakTransform target, TeakSpaces space)
        {
            switch (space)
            {
                case TeakSpaces.GlobalAbsolute:
                {
                    return target.Position;
                }
                case TeakSpaces.LocalAbsolute:
                {
                    return target.LocalPosition;
                }
                case TeakSpaces.GlobalDelta:
                case TeakSpaces.GlobalRelative:
                case TeakSpaces.LocalDelta:
                case TeakSpaces.LocalRelative:
                {
                    return Vector3.zero;
                }
                default:
                {
                    throw Assert.CreateException($"invalid space '{space}'");
                }
            }
        }

        /// <summary>
        /// Absolute and Delta frames carry none of the target's own rotation, so the current world
        /// or local rotation is returned; Relative frames already include it, so identity keeps it
        /// unchanged.
        /// </summary>
        public static Quaternion GetDefaultRotation(ITeakTransform target, TeakSpaces space)
        {
            switch (space)
            {
                case TeakSpaces.GlobalAbsolute:
                case TeakSpaces.GlobalDelta:
                {
                    return target.Rotation;
                }
                case TeakSpaces.LocalAbsolute:
                case TeakSpaces.LocalDelta:
                {
                    return target.LocalRotation;
                }
                case TeakSpaces.GlobalRelative:
                case TeakSpaces.LocalRelative:
                {
                    return Quaternion.identity;
                }
                default:
                {
                    throw Assert.CreateException($"invalid space '{space}'");
                }
            }
        }

        /// <summary>
        /// Used for the position-and-rotation Align: an absolute space passes the position through
        /// against an identity frame, and offset spaces return zero against a frame at that
        /// position, so either way an unedited call lands on relativeToPosition.
        /// </summary>
        public static Vector3 GetDefaultPosition(Vector3 position, TeakSpaces space)
        {
            switch (space)
            {
                case TeakSpaces.GlobalAbsolute:
                {
                    return position;
                }
                case TeakSpaces.LocalAbsolute:
                {
                    return position;
                }
                case TeakSpaces.GlobalDelta:
                case TeakSpaces.GlobalRelative:
                case TeakSpaces.LocalDelta:
                case TeakSpaces.LocalRelative:
                {
                    return Vector3.zero;
                }
                default:
                {
                    throw Assert.CreateException($"invalid space '{space}'");
                }
            }
        }

        /// <summary>
        /// Absolute and Delta frames built from a position and rotation have identity rotation, so
        /// the rotation is passed through; Relative frames already contain it, so identity is
        /// returned, and both land on relativeToRotation.
        /// </summary>
        public static Quaternion GetDefaultRotation(Quaternion rotation, TeakSpaces space)
        {
            switch (space)
            {
                case TeakSpaces.GlobalAbsolute:
                case TeakSpaces.GlobalDelta:
                {
                    return rotation;
                }
                case TeakSpaces.LocalAbsolute:
                case TeakSpaces.LocalDelta:
                {
                    return rotation;
                }
                case TeakSpaces.GlobalRelative:
                case TeakSpaces.LocalRelative:
                {
                    return Quaternion.identity;
                }
                default:
                {
                    throw Assert.CreateException($"invalid space '{space}'");
                }
            }
        }

        /// <summary>
        /// Sums and then divides; for example, positions (0,0,0) and (2,4,0) give (1,2,0). Null or
        /// empty input throws before any division by zero.
        /// </summary>
        public static Vector3 GetAverageGlobalPosition(params ITeakTransform[] targets)
        {
            if (targets == null || targets.Length == 0)
            {
                throw Assert.CreateException("no targets provided to get average global position");
            }

            Vector3 result = targets[0].Position;
            for (int i = 1; i < targets.Length; i++)
            {
                result += targets[i].Position;
            }
            result /= targets.Length;
            return result;
        }

        public static Quaternion GetAverageRotation(ITeakTransform[] targets)
        {
            return Quaternion.identity;
        }

        /// <summary>
        /// NaN in any component, or an all-zero quaternion, becomes identity; otherwise the value
        /// is normalized, so (0,0,0,2) becomes (0,0,0,1).
        /// </summary>
        public static Quaternion ValidateQuaternion(Quaternion value)
        {
            if (float.IsNaN(value.x) ||
                float.IsNaN(value.y) ||
                float.IsNaN(value.z) ||
                float.IsNaN(value.w) ||
                (Mathf.Approximately(value.x, 0F) &&
                 Mathf.Approximately(value.y, 0F) &&
                 Mathf.Approximately(value.z, 0F) &&
                 Mathf.Approximately(value.w, 0F)))
            {
                return Quaternion.identity;
            }

            return value.normalized;
        }

        /// <summary>
        /// NaN, negative or approximately zero scales become 1; for example, -2 and 0 both give 1,
        /// while 0.5 stays 0.5.
        /// </summary>
        public static float ValidateScale(float scale)
        {
            if (float.IsNaN(scale) || scale < 0F || Mathf.Approximately(scale, 0F))
            {
                return 1F;
            }
            return scale;
        }

        /// <summary>
        /// Applies the float rule to each component, so (0, 3) becomes (1, 3).
        /// </summary>
        public static Vector2 ValidateScale(Vector2 scale)
        {
            scale.x = ValidateScale(scale.x);
            scale.y = ValidateScale(scale.y);
            return scale;
        }

        /// <summary>
        /// Each Vector3 component is checked, so z is kept as well.
        /// </summary>
        public static Vector3 ValidateScale(Vector3 scale)
        {
            scale.x = ValidateScale(scale.x);
            scale.y = ValidateScale(scale.y);
            scale.z = ValidateScale(scale.z);
            return scale;
        }

        /// <summary>
        /// NaN or zero-length directions become Vector3.forward; others are normalized, so (0,3,4)
        /// becomes (0,0.6,0.8).
        /// </summary>
        public static Vector3 ValidateDirection(Vector3 value)
        {
            if (float.IsNaN(value.x) ||
                float.IsNaN(value.y) ||
                float.IsNaN(value.z) ||
                (Mathf.Approximately(value.x, 0F) &&
                 Mathf.Approximately(value.y, 0F) &&
                 Mathf.Approximately(value.z, 0F)))
            {
                return Vector3.forward;
            }

            return value.normalized;
        }

        // Put variants of each generic method that we want to support for AOT
        [Preserve, TeakIgnore]
        public void PreserveHack()
        {
            // Each call passes no items, so at run time it does nothing beyond referencing that
            // generic instantiation.
            CreateArray<bool>();
            CreateArray<byte>();
            CreateArray<char>();
            CreateArray<decimal>();
            CreateArray<double>();
            CreateArray<float>();
            CreateArray<int>();
            CreateArray<long>();
            CreateArray<object>();
            CreateArray<sbyte>();
            CreateArray<string>();
            CreateArray<uint>();
            CreateArray<ulong>();
            CreateArray<ushort>();

            // The same fourteen element types are listed for CreateList as for CreateArray, which
            // keeps the two helpers in step.
            CreateList<bool>();
            CreateList<byte>();
            CreateList<char>();
            CreateList<decimal>();
            CreateList<double>();
            CreateList<float>();
            CreateList<int>();
            CreateList<long>();
            CreateList<object>();
            CreateList<sbyte>();
            CreateList<string>();
            CreateList<uint>();
            CreateList<ulong>();
            CreateList<ushort>();
        }
    }
}
