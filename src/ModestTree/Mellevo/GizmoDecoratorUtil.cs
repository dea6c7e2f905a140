/*
 * Gets the position, rotation and scale contexts that gizmos edit, by looking up hinted child
 * properties of an edit property. For children marked Relative, the stored value is an offset from
 * the StartPosition and StartRotation hints. It is wrapped in a converter so gizmos read and write
 * absolute values. Euler-angle rotations are also wrapped so callers always see quaternions. Each
 * wrapper spawned here is added to the given collector, and a missing child, a wrong value type or
 * a missing start hint yields null.
 */
using System;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class GizmoDecoratorUtil
    {
        readonly ContextSpawner _contextSpawner;

        public GizmoDecoratorUtil(ContextSpawner contextSpawner)
        {
            _contextSpawner = contextSpawner;
        }

        public IEditContext TryGetScaleContext(EditProperty property)
        {
            var scaleProperty = property.TryGetHintedChild("Scale");

            if (scaleProperty == null)
            {
                return null;
            }

            if (scaleProperty.Context.ValueType != typeof(Vector3))
            {
                Log.Error("Unexpected type for scale property: {0}", scaleProperty.Context.ValueType);
                return null;
            }

            // Relative scale has no conversion here, so a scale child marked Relative breaks this
            // assertion.
            Assert.That(!scaleProperty.Hints.HasHint("Relative"));

            return scaleProperty.Context;
        }

        public IEditContext TryGetPositionContext(EditProperty property, IDisposableCollector disposeCollector)
        {
            var positionProperty = property.TryGetHintedChild("Position");

            if (positionProperty == null)
            {
                return null;
            }

            if (positionProperty.Context.ValueType != typeof(Vector3))
            {
                Log.Error("Unexpected type for position property: {0}", positionProperty.Context.ValueType);
                return null;
            }

            if (positionProperty.Hints.HasHintSingle("Relative"))
            {
                // Relative mode cannot work without the start position, so the gizmo gets no
                // position context.
                Vector3 startPosition;

                if (!property.Hints.TryGet("StartPosition", out startPosition))
                {
                    return null;
                }

                IEditContext result;

                if (ShouldPositionBeRelativeToStartRotation(property, positionProperty))
                {
                    Quaternion startRotation;

                    if (!property.Hints.TryGet("StartRotation", out startRotation))
                    {
                        return null;
                    }

                    // The first function converts a written world value into the stored local
                    // offset, and the second turns the stored offset back into world space.
                    result = _contextSpawner.SpawnConvertWrapper<Vector3, Vector3>(positionProperty.Context,
                        targetValue => Quaternion.Inverse(startRotation) * (targetValue - startPosition),
                        deltaValue => startPosition + startRotation * deltaValue);
                }
                else
                {
                    // For example, start (10,0,0) and a gizmo write of (12,3,0) store (2,3,0), and
                    // reading it back gives (12,3,0).
                    result = _contextSpawner.SpawnConvertWrapper<Vector3, Vector3>(positionProperty.Context,
                        targetValue => (targetValue - startPosition),
                        deltaValue => startPosition + deltaValue);
                }

                // The collector now owns the wrapper and disposes it along with itself.
                disposeCollector.AddDisposable(result);
                return result;
            }

            return positionProperty.Context;
        }

        bool ShouldPositionBeRelativeToStartRotation(
            EditProperty mainProperty, EditProperty positionProperty)
        {
            // Should be true most of the time except with a few
            // animation hierarchies where we use the legacy mode for backwards compatability
            if (mainProperty.Hints.HasHint("ForceLegacyMode"))
            {
                return false;
            }

            var subProperty = mainProperty.TryGetHintedChild("PositionNotRelativeToStartRotationBoolProperty");

            // Rotation-relative mode is turned off only by the legacy hint or by a readable true
            // value in the opt-out child; a missing or unreadable child keeps it on.
            return subProperty == null || !subProperty.Context.CanGetValue || !subProperty.Context.GetValue<bool>();
        }

        public IEditContext TryGetRotationContext(EditProperty property, IDisposableCollector disposeCollector)
        {
            var rotationProperty = property.TryGetHintedChild("Rotation");

            if (rotationProperty == null)
            {
                return null;
            }

            IEditContext rotationContext;

            if (rotationProperty.Context.ValueType == typeof(Quaternion))
            {
                rotationContext = rotationProperty.Context;
            }
            else if (rotationProperty.Context.ValueType == typeof(Vector3))
            {
                // Euler storage is wrapped so that both the relative wrapper below and the gizmos
                // work only with quaternions; a gizmo write becomes eulerAngles and a read becomes
                // Quaternion.Euler.
                rotationContext = _contextSpawner.SpawnConvertWrapper<Vector3, Quaternion>(
                    rotationProperty.Context,
                    newQuaternion => newQuaternion.eulerAngles,
                    currentEuler => Quaternion.Euler(currentEuler));

                disposeCollector.AddDisposable(rotationContext);
            }
            else
            {
                Log.Error("Unexpected type for rotation property: {0}", rotationProperty.Context.ValueType);
                return null;
            }

            if (rotationProperty.Hints.HasHintSingle("Relative"))
            {
                Quaternion startRotation;

                if (!property.Hints.TryGet("StartRotation", out startRotation))
                {
                    return null;
                }

                // The relative wrapper stacks on top of any Euler wrapper: it stores
                // inverse(start) * world and reads start * stored.
                var result = _contextSpawner.SpawnConvertWrapper<Quaternion, Quaternion>(rotationContext,
                    targetValue => Quaternion.Inverse(startRotation) * targetValue,
                    deltaValue => startRotation * deltaValue);

                disposeCollector.AddDisposable(result);
                return result;
            }

            return rotationContext;
        }
    }
}
