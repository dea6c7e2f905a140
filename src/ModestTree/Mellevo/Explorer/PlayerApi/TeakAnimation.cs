/*
 * Builds and runs animations of ITeakTransform targets, where each animation maps a normalized
 * percentage to a position, rotation, turned angle or rotation axis, and a null result means it
 * has no say in that channel. The public static factories convert their inputs from the chosen
 * TeakSpaces frame into world space with one local-to-world matrix, then read the target's current
 * position or rotation as the start value. A factory must therefore be called right before the
 * animation is wanted: moving the target afterwards does not change where the animation starts.
 * Composites combine children, with the last non-null primary value winning. The coroutine methods
 * either jump to the end with SetNormalized(1) or pass this animation to a handler built by a
 * factory on TeakStaticHelper.
 */
using ModestTree.Teak.Engine;
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Base type for all animation kinds; callers should treat a null from any Evaluate method as
    /// "not animated here", since CompositeImpl skips nulls when it merges children.
    /// </summary>
    public abstract class TeakAnimation
    {
        /// <summary>
        /// Adds every transform this animation moves into the caller's set; because it is a set, a
        /// transform shared by two children of a composite is only listed once.
        /// </summary>
        public abstract void EvaluateTargets(HashSet<ITeakTransform> targets);
        public abstract void SetNormalized(float percentage);

        public abstract Vector3? EvaluatePosition(float percentage);
        public abstract Quaternion? EvaluateRotation(float percentage);

        /// <summary>
        /// Degrees turned between the start and the given percentage; RotationImpl measures an
        /// angle from its start, while TurnsImpl scales its stored amount, which may be negative or
        /// above 360.
        /// </summary>
        public abstract float? EvaluateDegrees(float percentage);
        public abstract Vector3? EvaluateRotationAxis(float percentage);

        /// <summary>
        /// Gathers targets into a pooled set and copies them into a new array, so the caller gets
        /// storage the pool will not reuse. Element order follows HashSet enumeration, which is
        /// unspecified, not the order the targets were added.
        /// </summary>
        public ITeakTransform[] EvaluateTargets()
        {
            var targets = HashSetPool<ITeakTransform>.Instance.Spawn();

            EvaluateTargets(targets);

            var array = new ITeakTransform[targets.Count];

            int index = 0;
            foreach (var target in targets)
            {
                array[index] = target;
                index++;
            }

            // The set goes back to the pool only after the copy loop, because the pool may hand
            // the same set to a later caller.
            HashSetPool<ITeakTransform>.Instance.Despawn(targets);

            return array;
        }

        /// <summary>
        /// Expects a world-space end position; the public factories do the space conversion before
        /// calling this.
        /// </summary>
        private static TeakAnimation CreatePositionImpl(ITeakTransform target, Vector3 position)
        {
            return new PositionImpl()
            {
                Target = target,
                StartPosition = target.Position,
                EndPosition = position,
            };
        }

        /// <summary>
        /// Start rotation is read from the target now, so Slerp runs from the rotation at creation
        /// time to the given world rotation.
        /// </summary>
        private static TeakAnimation CreateRotationImpl(ITeakTransform target, Quaternion rotation)
        {
            return new RotationImpl()
            {
                Target = target,
                StartRotation = target.Rotation,
                EndRotation = rotation,
            };
        }

        /// <summary>
        /// Stores an axis and an angle instead of an end quaternion, so 720 degrees gives two full
        /// turns; Slerp between two quaternions in RotationImpl can never turn more than 180.
        /// </summary>
        private static TeakAnimation CreateRotationImpl(ITeakTransform target, Vector3 turnsAxis, float turnsDegrees)
        {
            return new TurnsImpl()
            {
                Target = target,
                StartRotation = target.Rotation,
                TurnsAxis = turnsAxis,
                TurnsDegrees = turnsDegrees,
            };
        }

        /// <summary>
        /// Drops null entries and throws if none are left, so Composite(null, a) yields one primary
        /// [a], while Composite(null) throws.
        /// </summary>
        public static TeakAnimation Composite(params TeakAnimation[] animations)
        {
            List<TeakAnimation> typedAnimations = ListPool<TeakAnimation>.Instance.Spawn();

            for (int i = 0; i < animations.Length; i++)
            {
                if (animations[i] != null)
                {
                    typedAnimations.Add(animations[i]);
                }
            }

            if (typedAnimations.Count == 0)
            {
                // The pooled list is returned before throwing so the failed call does not keep it
                // out of the pool.
                ListPool<TeakAnimation>.Instance.Despawn(typedAnimations);
                throw Assert.CreateException("composite animation list may not be empty");
            }

            // ToArray copies the children before the list is despawned, so the composite does not
            // share the pooled list.
            var result = new CompositeImpl()
            {
                PrimaryAnimations = typedAnimations.ToArray(),
            };

            ListPool<TeakAnimation>.Instance.Despawn(typedAnimations);

            return result;
        }

        /// <summary>
        /// Wraps one required primary with secondaries that are filtered like Composite's input.
        /// Secondaries are moved by SetNormalized but take no part in targets or Evaluate results.
        /// </summary>
        public static TeakAnimation Secondary(TeakAnimation primary, params TeakAnimation[] secondary)
        {
            Assert.That(primary != null, "composite animation must have a primary animation");

            var typedAnimations = ListPool<TeakAnimation>.Instance.Spawn();

            for (int i = 0; i < secondary.Length; i++)
            {
                if (secondary[i] != null)
                {
                    typedAnimations.Add(secondary[i]);
                }
            }

            if (typedAnimations.Count == 0)
            {
                ListPool<TeakAnimation>.Instance.Despawn(typedAnimations);
                throw Assert.CreateException("composite animation list may not be empty");
            }

            var result = new CompositeImpl()
            {
                PrimaryAnimations = new TeakAnimation[] { primary },
                SecondaryAnimations = typedAnimations.ToArray(),
            };

            ListPool<TeakAnimation>.Instance.Despawn(typedAnimations);

            return result;
        }

        /// <summary>
        /// The Teak attributes and hints carry expressions as plain strings; they are not run here.
        /// The position is read in the given space and mapped through the full matrix, including
        /// translation and scale.
        /// </summary>
        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation CreatePosition(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "TeakUtil.GetDefaultPosition(target, space)")]
            Vector3 position)
        {
            position = TeakUtil.GetLocalToWorld(target, space)
                .MultiplyPoint(position);

            return CreatePositionImpl(target, position);
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("Position", "TeakUtil.GetDefaultPosition(target, space)")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation CreateRotation(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakAttribute("Rotation")] [TeakHint("Default", "TeakUtil.GetDefaultRotation(target, space)")]
            Quaternion rotation)
        {
            // The space's rotation is multiplied on the left, so the given rotation is read
            // relative to that space's axes and comes out in world space.
            rotation = TeakUtil.GetLocalToWorld(target, space).rotation * TeakUtil.ValidateQuaternion(rotation);

            return CreateRotationImpl(target, rotation);
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation CreateLookAtRotation(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "TeakUtil.GetDefaultPosition(target, space)")]
            Vector3 lookAtPosition, [TeakHint("Default", "Vector3.up")] Vector3 lookAtUp)
        {
            // The eye point is the target's current world position, and only the look-at point
            // goes through the space conversion.
            var fromPosition = target.Position;

            var localToWorld = TeakUtil.GetLocalToWorld(target, space);

            lookAtPosition = localToWorld.MultiplyPoint(lookAtPosition);

            Quaternion rotation;

            // If both points match per component within Mathf.Approximately, there is no direction
            // to face, so the current rotation is kept and the animation does not rotate.
            if (Mathf.Approximately(fromPosition.x, lookAtPosition.x)
                && Mathf.Approximately(fromPosition.y, lookAtPosition.y)
                && Mathf.Approximately(fromPosition.z, lookAtPosition.z))
            {
                rotation = target.Rotation;
            }
            else
            {
                // lookAtUp is passed through as given, without the space conversion applied to the
                // look-at point.
                rotation = Quaternion.LookRotation(lookAtPosition - fromPosition, lookAtUp);
            }

            return CreateRotationImpl(target, rotation);
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("Position", "TeakUtil.GetDefaultPosition(target, space)")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation CreateRotation(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakHint("Default", "Vector3.forward")]
            Vector3 turnsAxis,
            [TeakHint("Default", "0f")] float turnsDegrees)
        {
            // Only the matrix rotation is applied, since the axis is a direction: translation and
            // scale must not change it.
            turnsAxis = TeakUtil.GetLocalToWorld(target, space).rotation
                * TeakUtil.ValidateDirection(turnsAxis);

            return CreateRotationImpl(target, turnsAxis, turnsDegrees);
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation Create(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "TeakUtil.GetDefaultPosition(target, space)")]
            Vector3 position,
            [TeakAttribute("Rotation")] [TeakHint("Default", "TeakUtil.GetDefaultRotation(target, space)")]
            Quaternion rotation)
        {
            // One matrix converts both values, so position and rotation are read in the same
            // frame.
            Matrix4x4 localToWorld = TeakUtil.GetLocalToWorld(target, space);

            position = localToWorld.MultiplyPoint(position);

            rotation = localToWorld.rotation * TeakUtil.ValidateQuaternion(rotation);

            // Position is listed before rotation. Each returns null for the other's channel, so
            // the composite reports position from the first child and rotation from the second.
            return TeakAnimation.Composite(
                CreatePositionImpl(target, position),
                CreateRotationImpl(target, rotation));
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation CreateLookAt(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "TeakUtil.GetDefaultPosition(target, space)")]
            Vector3 position,
            [TeakHint("Default", "TeakUtil.GetDefaultPosition(target, space)")]
            Vector3 lookAtPosition,
            [TeakHint("Default", "Vector3.up")] Vector3 lookAtUp)
        {
            // The facing direction is measured from the converted end position, not from where the
            // target is now, so the rotation faces the look-at point from the place the target
            // moves to.
            var localToWorld = TeakUtil.GetLocalToWorld(target, space);

            position = localToWorld.MultiplyPoint(position);

            lookAtPosition = localToWorld.MultiplyPoint(lookAtPosition);

            Quaternion rotation;

            // Same zero-direction guard as in CreateLookAtRotation, here comparing the end
            // position with the look-at point.
            if (Mathf.Approximately(position.x, lookAtPosition.x)
                && Mathf.Approximately(position.y, lookAtPosition.y)
                && Mathf.Approximately(position.z, lookAtPosition.z))
            {
                rotation = target.Rotation;
            }
            else
            {
                rotation = Quaternion.LookRotation(lookAtPosition - position, lookAtUp);
            }

            return TeakAnimation.Composite(
                CreatePositionImpl(target, position),
                CreateRotationImpl(target, rotation));
        }

        [TeakAttribute("Decorator", "Gizmos")]
        [TeakHint("LocalToWorld", "TeakUtil.GetLocalToWorld(target, space)")]
        public static TeakAnimation Create(
            ITeakTransform target,
            [TeakAttribute("GizmoRefreshRequired")] [TeakHint("Default", "TeakSpaces.GlobalAbsolute")]
            TeakSpaces space,
            [TeakAttribute("Position")] [TeakHint("Default", "TeakUtil.GetDefaultPosition(target, space)")]
            Vector3 position,
            [TeakHint("Default", "Vector3.forward")]
            Vector3 turnsAxis,
            [TeakHint("Default", "0f")]
            float turnsDegrees)
        {
            // Combines a position move with a turn about the converted axis; the turn's start
            // rotation is read from the target.
            Matrix4x4 localToWorld = TeakUtil.GetLocalToWorld(target, space);
            position = localToWorld.MultiplyPoint(position);

            turnsAxis = localToWorld.rotation * TeakUtil.ValidateDirection(turnsAxis);

            return TeakAnimation.Composite(
                CreatePositionImpl(target, position),
                CreateRotationImpl(target, turnsAxis, turnsDegrees));
        }

        /// <summary>
        /// No space conversion is done. The callbacks are called again on every SetNormalized or
        /// Evaluate call, so the end can move while the animation runs, and either callback may be
        /// null.
        /// </summary>
        public static TeakAnimation CreateBlend(
            ITeakTransform target,
            [TeakAttribute("Default", null)]
            Func<Vector3> position,
            [TeakAttribute("Default", null)]
            Func<Quaternion> rotation)
        {
            return new BlendImpl()
            {
                Target = target,
                StartPosition = target.Position,
                StartRotation = target.Rotation,
                EndPositionCallback = position,
                EndRotationCallback = rotation,
            };
        }

        /// <summary>
        /// With user input ignored, this jumps to the end or plays for a fixed time. Otherwise it
        /// builds an interactive rotation from this animation's evaluated axis, origin and total
        /// angle.
        /// </summary>
        [TeakCoroutine]
        public ITeakAwaitable RotateOnAxis([TeakAutoParameter] TeakFork fork, [TeakHint("Default", "1f")] float animationTimeSeconds)
        {
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    SetNormalized(1.0f);
                    return TeakAwaitable.Completed;
                }

                return TeakStaticHelper.Instance.PlayAnimationHandlerFactory.Create(new PlayAnimationHandler.Args()
                {
                    Animation = this,
                    TotalSeconds = animationTimeSeconds,
                });
            }

            // A null angle, as from PositionImpl or BlendImpl, becomes 0 and ends at once below. A
            // negative TurnsDegrees is not near 0, so it goes on to the handler.
            float totalDegrees = EvaluateDegrees(1.0f).GetValueOrDefault();

            if (Mathf.Approximately(totalDegrees, 0.0f))
            {
                SetNormalized(1.0f);
                return TeakAwaitable.Completed;
            }

            // Requires at least one target whenever no primary reports a position, because
            // targets[0] is read as the fallback origin.
            var targets = EvaluateTargets();

            var firstPosition = EvaluatePosition(0.0f);
            // The pivot is the animation's start position if it moves anything, else the first
            // target's current position.
            var rotationOrigin = firstPosition.HasValue ? firstPosition.GetValueOrDefault() : targets[0].Position;

            var firstAxis = EvaluateRotationAxis(0.0f);
            // Uses the world Z axis when no primary reports an axis.
            var rotationAxis = firstAxis.HasValue ? firstAxis.GetValueOrDefault() : new Vector3(0.0f, 0.0f, 1.0f);

            // Thresholds scale with the angle: for 90 degrees, StopWhenDroppedAboveDistance is
            // 85.5 and the lower stop is -1.
            return TeakStaticHelper.Instance.RotateOnAxisHandlerFactory.Create(new RotateOnAxisHandler.Args()
            {
                AllTargets = targets,
                RotationAxis = rotationAxis,
                RotationOrigin = rotationOrigin,
                RotationDegrees = totalDegrees,
                InitialDistance = 0.0f,
                StopWhenDroppedBelowDistance = -1.0f,
                StopWhenDroppedAboveDistance = totalDegrees * 0.95f,
                SnapToDistanceWhenDragged = 0.001f,
                SnapToDistanceWhenDropped = 0.001f,
                PrimaryAnimation = this,
            });
        }

        /// <summary>
        /// A zero or negative duration, or a VM that ignores animations, applies the end state at
        /// once and returns an already completed awaitable. Unlike RotateOnAxis and DragOnAxis,
        /// this does not check IsIgnoringUserInput.
        /// </summary>
        [TeakCoroutine]
        public ITeakAwaitable Play([TeakAutoParameter] TeakFork fork, [TeakHint("Default", "1f")] float animationTimeSeconds)
        {
            Assert.That(fork != null, "fork may not be null");

            if (animationTimeSeconds <= 0.0f || fork.Vm.IsIgnoringAnimations)
            {
                SetNormalized(1.0f);
                return TeakAwaitable.Completed;
            }

            return TeakStaticHelper.Instance.PlayAnimationHandlerFactory.Create(new PlayAnimationHandler.Args()
            {
                Animation = this,
                TotalSeconds = animationTimeSeconds,
            });
        }

        [TeakCoroutine]
        public ITeakAwaitable DragOnAxis([TeakAutoParameter] TeakFork fork, [TeakHint("Default", "1f")] float animationTimeSeconds)
        {
            if (fork.Vm.IsIgnoringUserInput)
            {
                if (fork.Vm.IsIgnoringAnimations)
                {
                    SetNormalized(1.0f);
                    return TeakAwaitable.Completed;
                }

                return TeakStaticHelper.Instance.PlayAnimationHandlerFactory.Create(new PlayAnimationHandler.Args()
                {
                    Animation = this,
                    TotalSeconds = animationTimeSeconds,
                });
            }

            // Requires a positional part: the .Value reads below throw InvalidOperationException
            // if no primary reports a position, as for a pure rotation.
            var start = EvaluatePosition(0.0f);
            var end = EvaluatePosition(1.0f);

            // The drag length is the straight distance from start to end. From (0,0,0) to (3,4,0)
            // it is 5, so StopWhenDroppedAboveDistance is 4.75.
            float totalDistance = (end.Value - start.Value).magnitude;
            var targets = EvaluateTargets();

            return TeakStaticHelper.Instance.DragOnAxisHandlerFactory.Create(new DragOnAxisHandler.Args()
            {
                AllTargets = targets,
                AxisStart = start.Value,
                AxisEnd = end.Value,
                InitialDistance = 0.0f,
                StopWhenDroppedBelowDistance = -1.0f,
                StopWhenDroppedAboveDistance = totalDistance * 0.95f,
                SnapToDistanceWhenDragged = 0.001f,
                SnapToDistanceWhenDropped = 0.001f,
                PrimaryAnimation = this,
            });
        }
        #region Positional
        /// <summary>
        /// Moves one target along a straight line; Vector3.Lerp clamps the percentage to [0,1], so
        /// values outside that range stop at the end points.
        /// </summary>
        [TeakIgnore]
        public class PositionImpl : TeakAnimation
        {
            public ITeakTransform Target;

            public Vector3 StartPosition;
            public Vector3 EndPosition;

            public sealed override void SetNormalized(float percentage)
            {
                // EvaluatePosition here never returns null, so .Value cannot throw.
                Target.Position = EvaluatePosition(percentage).Value;
            }

            public sealed override void EvaluateTargets(HashSet<ITeakTransform> targets)
            {
                targets.Add(Target);
            }

            public sealed override Vector3? EvaluatePosition(float percentage)
            {
                return Vector3.Lerp(StartPosition, EndPosition, percentage);
            }

            public sealed override Quaternion? EvaluateRotation(float percentage)
            {
                return null;
            }

            public sealed override float? EvaluateDegrees(float percentage)
            {
                return null;
            }

            public override Vector3? EvaluateRotationAxis(float percentage)
            {
                return null;
            }
        }
        #endregion
        #region Rotational
        /// <summary>
        /// Turns one target between two fixed rotations; Quaternion.Slerp clamps the percentage and
        /// takes the shorter arc.
        /// </summary>
        [TeakIgnore]
        public class RotationImpl : TeakAnimation
        {
            public ITeakTransform Target;

            public Quaternion StartRotation;
            public Quaternion EndRotation;

            public sealed override void SetNormalized(float percentage)
            {
                Target.Rotation = EvaluateRotation(percentage).Value;
            }

            public sealed override void EvaluateTargets(HashSet<ITeakTransform> targets)
            {
                targets.Add(Target);
            }

            public sealed override Vector3? EvaluatePosition(float percentage)
            {
                return null;
            }

            public sealed override Quaternion? EvaluateRotation(float percentage)
            {
                return Quaternion.Slerp(StartRotation, EndRotation, percentage);
            }

            /// <summary>
            /// Angle from the start to the interpolated rotation, in 0..180. Start identity and end
            /// 90° about Y gives 45 at 0.5.
            /// </summary>
            public sealed override float? EvaluateDegrees(float percentage)
            {
                var lerped = Quaternion.Slerp(StartRotation, EndRotation, percentage);
                return Quaternion.Angle(StartRotation, lerped);
            }

            /// <summary>
            /// Axis of the rotation that takes start to end, End * Inverse(Start), in world frame;
            /// it ignores the percentage.
            /// </summary>
            public override Vector3? EvaluateRotationAxis(float percentage)
            {
                var difference = EndRotation * Quaternion.Inverse(StartRotation);

                float angle;
                Vector3 axis;

                difference.ToAngleAxis(out angle, out axis);

                return axis;
            }
        }

        /// <summary>
        /// Turns one target by a stored angle about a world-space axis, so it can spin past 180 and
        /// keep the sign of the angle.
        /// </summary>
        [TeakIgnore]
        public class TurnsImpl : TeakAnimation
        {
            public ITeakTransform Target;

            public Quaternion StartRotation;

            public Vector3 TurnsAxis;
            public float TurnsDegrees;

            public sealed override void SetNormalized(float percentage)
            {
                Target.Rotation = EvaluateRotation(percentage).Value;
            }

            public sealed override void EvaluateTargets(HashSet<ITeakTransform> targets)
            {
                targets.Add(Target);
            }

            public sealed override Vector3? EvaluatePosition(float percentage)
            {
                return null;
            }

            public sealed override Quaternion? EvaluateRotation(float percentage)
            {
                // AngleAxis is multiplied on the left, so the turn is about the world axis applied
                // after the start rotation.
                return Quaternion.AngleAxis(EvaluateDegrees(percentage).Value, TurnsAxis) * StartRotation;
            }

            public sealed override float? EvaluateDegrees(float percentage)
            {
                // The percentage is clamped, so with TurnsDegrees 360, 0.25 gives 90 and 1.5 gives
                // 360.
                float clampedPercentage = Mathf.Clamp01(percentage);

                return TurnsDegrees * clampedPercentage;
            }

            public override Vector3? EvaluateRotationAxis(float percentage)
            {
                return TurnsAxis;
            }
        }
        #endregion
        #region Composites
        /// <summary>
        /// Groups animations: SetNormalized drives primaries in order, then secondaries, at the
        /// same percentage. Targets and every Evaluate result come only from primaries.
        /// </summary>
        [TeakIgnore]
        public class CompositeImpl : TeakAnimation
        {
            public TeakAnimation[] PrimaryAnimations;
            public TeakAnimation[] SecondaryAnimations;

            public sealed override void SetNormalized(float percentage)
            {
                if (PrimaryAnimations != null)
                {
                    for (int i = 0; i < PrimaryAnimations.Length; i++)
                    {
                        PrimaryAnimations[i].SetNormalized(percentage);
                    }
                }

                if (SecondaryAnimations != null)
                {
                    for (int i = 0; i < SecondaryAnimations.Length; i++)
                    {
                        SecondaryAnimations[i].SetNormalized(percentage);
                    }
                }
            }

            public sealed override void EvaluateTargets(HashSet<ITeakTransform> targets)
            {
                if (PrimaryAnimations != null)
                {
                    for (int i = 0; i < PrimaryAnimations.Length; i++)
                    {
                        PrimaryAnimations[i].EvaluateTargets(targets);
                    }
                }

                // only primary animations contribute to the list of targets
            }

            /// <summary>
            /// Scans all primaries and keeps the last non-null value, so if two children both move
            /// a target, the later one's position is reported.
            /// </summary>
            public sealed override Vector3? EvaluatePosition(float percentage)
            {
                Vector3? result = null;

                if (PrimaryAnimations != null)
                {
                    for (int i = 0; i < PrimaryAnimations.Length; i++)
                    {
                        Vector3? position = PrimaryAnimations[i].EvaluatePosition(percentage);

                        if (position != null)
                        {
                            result = position;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Keeps the last non-null primary rotation, so a position-only child earlier in the
            /// array does not hide a later rotation.
            /// </summary>
            public sealed override Quaternion? EvaluateRotation(float percentage)
            {
                Quaternion? result = null;

                if (PrimaryAnimations != null)
                {
                    for (int i = 0; i < PrimaryAnimations.Length; i++)
                    {
                        Quaternion? rotation = PrimaryAnimations[i].EvaluateRotation(percentage);

                        if (rotation != null)
                        {
                            result = rotation;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// The last primary that reports degrees wins; no sum is taken, so two turning children
            /// report only the later one's angle.
            /// </summary>
            public sealed override float? EvaluateDegrees(float percentage)
            {
                float? result = null;

                if (PrimaryAnimations != null)
                {
                    for (int i = 0; i < PrimaryAnimations.Length; i++)
                    {
                        float? degrees = PrimaryAnimations[i].EvaluateDegrees(percentage);

                        if (degrees != null)
                        {
                            result = degrees;
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Picks the axis the same way; RotateOnAxis falls back to world Z when every primary
            /// returns null.
            /// </summary>
            public sealed override Vector3? EvaluateRotationAxis(float percentage)
            {
                Vector3? result = null;

                if (PrimaryAnimations != null)
                {
                    for (int i = 0; i < PrimaryAnimations.Length; i++)
                    {
                        Vector3? axis = PrimaryAnimations[i].EvaluateRotationAxis(percentage);

                        if (axis != null)
                        {
                            result = axis;
                        }
                    }
                }

                return result;
            }
        }
        #endregion
        #region Custom
        /// <summary>
        /// Moves one target toward end values read from callbacks. It uses Quaternion.Lerp, a
        /// normalized linear blend, rather than Slerp.
        /// </summary>
        [TeakIgnore]
        public class BlendImpl : TeakAnimation
        {
            public ITeakTransform Target;

            public Vector3 StartPosition;
            public Quaternion StartRotation;

            public Func<Vector3> EndPositionCallback;
            public Func<Quaternion> EndRotationCallback;

            public sealed override void SetNormalized(float percentage)
            {
                // With both callbacks set, position and rotation are applied together through
                // SetWorld. With neither set, the call changes nothing.
                if (EndPositionCallback != null && EndRotationCallback != null)
                {
                    Target.SetWorld(
                        Vector3.Lerp(StartPosition, EndPositionCallback(), percentage),
                        Quaternion.Lerp(StartRotation, EndRotationCallback(), percentage));
                }
                else if (EndPositionCallback != null)
                {
                    Target.Position = Vector3.Lerp(StartPosition, EndPositionCallback(), percentage);
                }
                else if (EndRotationCallback != null)
                {
                    Target.Rotation = Quaternion.Lerp(StartRotation, EndRotationCallback(), percentage);
                }
            }

            public sealed override void EvaluateTargets(HashSet<ITeakTransform> targets)
            {
                targets.Add(Target);
            }

            /// <summary>
            /// The end position is fetched from the callback at each call, so repeated calls at the
            /// same percentage can return different values.
            /// </summary>
            public sealed override Vector3? EvaluatePosition(float percentage)
            {
                if (EndPositionCallback != null)
                {
                    return Vector3.Lerp(StartPosition, EndPositionCallback(), percentage);
                }

                return null;
            }

            public sealed override Quaternion? EvaluateRotation(float percentage)
            {
                if (EndRotationCallback != null)
                {
                    return Quaternion.Lerp(StartRotation, EndRotationCallback(), percentage);
                }

                return null;
            }

            /// <summary>
            /// Reports no angle or axis, so RotateOnAxis on a blend alone gets 0 degrees and ends
            /// at once.
            /// </summary>
            public sealed override float? EvaluateDegrees(float percentage)
            {
                return null;
            }

            public override Vector3? EvaluateRotationAxis(float percentage)
            {
                return null;
            }
        }
        #endregion
    }
}
