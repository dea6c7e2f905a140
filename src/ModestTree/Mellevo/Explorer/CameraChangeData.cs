/*
 * Holds an optional camera change, meaning position, rotation and focus distance, each of which
 * may be unset. It also lets later changes be layered onto earlier ones, and saves and loads the
 * change under fixed keys. Nested resolvers read one value from a StateData's CameraChange and
 * then from its ancestors, falling back to the values in Defaults.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraChangeData
    {
        /// <summary>
        /// Each field is nullable so that null means this change leaves that camera property as it
        /// is; Apply and the resolvers both read null as not set.
        /// </summary>
        public Vector3? Position;
        public Quaternion? Rotation;
        public float? FocusDistance;

        /// <summary>
        /// Overlays other onto this instance field by field: a non-null value in other wins, a null
        /// one keeps the current value, and a null other changes nothing. For example, if this
        /// holds Position A and FocusDistance 2, and other holds Position B, Rotation R and no
        /// FocusDistance, the result is B, R and 2.
        /// </summary>
        public void Apply(CameraChangeData other)
        {
            if (other == null)
                return;

            Position = other.Position ?? Position;
            Rotation = other.Rotation ?? Rotation;
            FocusDistance = other.FocusDistance ?? FocusDistance;
        }

        public class Serializer : Serializer<CameraChangeData>
        {
            public override void SerializeConstructor(CameraChangeData value, ISerializationWriter writer)
            {
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("FocusDistance", value.FocusDistance);
            }

            /// <summary>
            /// Reads back the same three keys the writer stores; version is not consulted, so every
            /// stored version is read the same way.
            /// </summary>
            public override CameraChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var settings = new CameraChangeData();
                settings.Position = reader.Read<Vector3?>("Position");
                settings.Rotation = reader.Read<Quaternion?>("Rotation");
                settings.FocusDistance = reader.Read<float?>("FocusDistance");
                return settings;
            }
        }

        /// <summary>
        /// Shared single instances of each resolver, created once when the type is loaded.
        /// </summary>
        public static class Resolvers
        {
            public static readonly PositionResolver Position = new PositionResolver();
            public static readonly RotationResolver Rotation = new RotationResolver();
            public static readonly FocusDistanceResolver FocusDistance = new FocusDistanceResolver();
        }

        public abstract class DataResolver<T> : DataResolver<CameraChangeData, T>
        {
            /// <summary>
            /// Only state lookups are supported: once the local data lacks the value and the search
            /// reaches a parent state, GetSceneObjectValue and GetStateToolActionValue throw here.
            /// </summary>
            protected sealed override bool TryGetFromSceneObject(Pid sceneObjectId, StateData state, out T value)
            {
                throw new NotSupportedException();
            }

            protected sealed override bool TryGetFromState(StateData state, out T value)
            {
                // Checks this state's CameraChange and, through GetStateValue, its ancestors. A
                // state without a CameraChange yields the default and false, but the ancestor walk
                // in DataResolver still moves past it.
                if (state?.CameraChange != null && GetStateValue(state.CameraChange, state, out value))
                    return true;

                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromStateToolAction(Guid actionId, StateData state, out T value)
            {
                throw new NotSupportedException();
            }
        }

        public class PositionResolver : DataResolver<Vector3>
        {
            protected override Vector3 GetDefault()
            {
                return Defaults.Position;
            }

            /// <summary>
            /// Returns the field when it is set; otherwise it hands back the default with false,
            /// which the base class takes as a cue to keep searching.
            /// </summary>
            protected override bool TryGetLocal(CameraChangeData data, out Vector3 value)
            {
                if (data != null && data.Position.HasValue)
                {
                    value = data.Position.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }
        }

        public class RotationResolver : DataResolver<Quaternion>
        {
            protected override Quaternion GetDefault()
            {
                return Defaults.Rotation;
            }

            protected override bool TryGetLocal(CameraChangeData data, out Quaternion value)
            {
                if (data != null && data.Rotation.HasValue)
                {
                    value = data.Rotation.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }
        }

        public class FocusDistanceResolver : DataResolver<float>
        {
            protected override float GetDefault()
            {
                return Defaults.FocusDistance;
            }

            protected override bool TryGetLocal(CameraChangeData data, out float value)
            {
                if (data != null && data.FocusDistance.HasValue)
                {
                    value = data.FocusDistance.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }
        }

        public static class Defaults
        {
            /// <summary>
            /// These are public static fields, so any code can change the fallbacks for every
            /// resolver while the program runs.
            /// </summary>
            public static Vector3 Position = Vector3.zero;
            public static Quaternion Rotation = Quaternion.identity;
            public static float FocusDistance = 1f;
        }
    }
}
