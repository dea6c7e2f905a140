/*
 * Holds camera and nav-mesh settings as nullable overrides, with fallback values in Defaults and a
 * version-aware Serializer. Several of those fallbacks switch to smaller values once
 * DefaultsVersion.GetCurrentValue() reaches 248, and they are recomputed on every read. Serializer
 * writes all fields under fixed keys. It reads them back according to the stored data version,
 * filling some absent keys from Defaults and leaving others null. The CameraType enum carries
 * alias names that share the numeric values of its base members.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraSettingsData
    {
        /// <summary>
        /// Null in any of these fields means the setting is unset; the matching member of Defaults
        /// holds its fallback value.
        /// </summary>
        public CameraType? DefaultCameraMode;
        public CameraType? DefaultTouchCameraMode;
        public InputType? DefaultInputType;
        public bool? LockCameraType;
        public float? CameraNearClip;
        public float? CameraFarClip;
        public float? OrbitCameraZoomSpeed;
        public float? OrbitCameraPanSpeed;
        public float? OrbitCameraRotateSpeed;
        public Vector3? FirstPersonCameraMoveSpeed;
        public Vector2? FirstPersonCameraSensitivity;
        public Vector2? FreeLookCameraTouchSensitivity;
        public Vector2? FixedCameraSensitivity;
        public Vector3? MobileFirstPersonCameraMoveSpeed;
        public Vector2? MobileFirstPersonCameraSensitivity;
        public float? MobileFirstPersonPinchCameraSensitivity;

        /// <summary>
        /// Scene objects listed by Pid; this stays null when read from data older than version 197.
        /// </summary>
        public List<Pid> NavMeshObjects;

        // In meters
        public float? NavMeshUserHeight;
        public float? NavMeshUserRadius;
        public float? NavMeshUserStepHeight;
        public float? NavMeshUserCrouchHeight;
        public int? NavMeshUserMaxSlope; // In degrees

        /// <summary>
        /// Members without an initializer are numbered in order, Orbit 0 through OnScreenFreeFlight
        /// 7, and each alias shares its target's number, so WalkingFlight == OnScreenFreeFlight and
        /// Rigged2 == FreeFlight compare equal. Inserting a member among the unassigned ones
        /// renumbers every later member and its aliases.
        /// </summary>
        public enum CameraType
        {
            Orbit,
            FirstPerson,
            Fixed,
            // Use on screen joystick with first person controls
            OnScreenFirstPerson,
            NavMeshFirstPerson,
            // Use on screen joystick with navmesh first person controls
            NavMeshOnScreenFirstPerson,

            // Camera modes of the newer camera input handler and settings list; the input handler
            // names the modes that the settings list and the lesson scripts set by other names
            FreeFlight,
            OnScreenFreeFlight,
            /// <summary>
            /// Aliases add no new values, and Enum.ToString on a shared number may return either
            /// name, so comparisons should use values rather than names.
            /// </summary>
            WalkingFlight = OnScreenFreeFlight,
            FixedLock = Fixed,
            NavMesh = FirstPerson,
            Human3d = OnScreenFirstPerson,
            OnScreenNavMeshFP = NavMeshOnScreenFirstPerson,

            // The camera types a lesson script asks for
            Rigged2 = FreeFlight,
            Touch2 = OnScreenFreeFlight,
            RiggedFp = FirstPerson,
            TouchFp = OnScreenFirstPerson,
        }

        /// <summary>
        /// Standard is an alias of MouseKeyboard with value 0; Touch is 1.
        /// </summary>
        public enum InputType
        {
            MouseKeyboard,
            Touch,

            Standard = MouseKeyboard,
        }

        // Will return the same value as our legacy versions of the app
        // to ensure user settings don't change unitentionally
        public static class Defaults
        {
            /// <summary>
            /// Plain fields hold fixed fallbacks, while the properties below are recomputed on each
            /// read from DefaultsVersion.GetCurrentValue().
            /// </summary>
            public static CameraType DefaultCameraMode = CameraType.FirstPerson;
            public static CameraType DefaultTouchCameraMode = CameraType.OnScreenFirstPerson;
            public static InputType DefaultInputType = InputType.MouseKeyboard;
            public static bool LockCameraType = false;

            public static float CameraNearClip = 0.01f;
            public static float CameraFarClip = 1000f;

            /// <summary>
            /// Below 248 the fallback is 1f and from 248 on it is 0.3f, so a current value of 247
            /// gives 1f and 248 gives 0.3f. The pan, rotate and first-person speed and sensitivity
            /// properties below use the same threshold, with vectors taking one or 0.3 in every
            /// component.
            /// </summary>
            public static float OrbitCameraZoomSpeed
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248 ? 1f : 0.3f;
                }
            }

            public static float OrbitCameraPanSpeed
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248 ? 1f : 0.3f;
                }
            }

            public static float OrbitCameraRotateSpeed
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248 ? 1f : 0.3f;
                }
            }

            public static Vector3 FirstPersonCameraMoveSpeed
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? Vector3.one : new Vector3(0.3f, 0.3f, 0.3f);
                }
            }

            public static Vector2 FirstPersonCameraSensitivity
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? Vector2.one : new Vector2(0.3f, 0.3f);
                }
            }

            public static Vector2 FreeLookCameraTouchSensitivity
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? Vector2.one : new Vector2(0.3f, 0.3f);
                }
            }

            /// <summary>
            /// Not version-dependent, unlike the first-person sensitivities; loading data older
            /// than version 180 copies this value in.
            /// </summary>
            public static Vector2 FixedCameraSensitivity = Vector2.one;

            public static Vector3 MobileFirstPersonCameraMoveSpeed
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? Vector3.one : new Vector3(0.3f, 0.3f, 0.3f);
                }
            }

            public static Vector2 MobileFirstPersonCameraSensitivity
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? Vector2.one : new Vector2(0.3f, 0.3f);
                }
            }

            /// <summary>
            /// Counterpart of the MobileFirstPersonPinchCameraSensitivity field despite the
            /// different word order; data older than version 186 receives this value on load.
            /// </summary>
            public static float MobileFirstPersonCameraPinchSensitivity = 1f;

            /// <summary>
            /// Gives 1.75 below 248 and 1.45 from 248 on; the crouch height below likewise moves
            /// from 0.6 to 0.5 at the same threshold.
            /// </summary>
            public static float NavMeshUserHeight
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? 1.75f : 1.45f;
                }
            }

            /// <summary>
            /// Fixed fallbacks for radius, step height and the slope limit in degrees.
            /// </summary>
            public static float NavMeshUserRadius = 0.5f;
            public static float NavMeshUserStepHeight = 0.75f;
            public static int NavMeshUserMaxSlope = 45;

            public static float NavMeshUserCrouchHeight
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() < 248
                        ? 0.6f : 0.5f;
                }
            }
        }

        /// <summary>
        /// Writes every field under a fixed key; DeserializeConstructor reads the same keys back,
        /// but only those the stored version is known to contain.
        /// </summary>
        public class Serializer : Serializer<CameraSettingsData>
        {
            public override void SerializeConstructor(CameraSettingsData value, ISerializationWriter writer)
            {
                writer.Write("DefaultCameraMode", value.DefaultCameraMode);
                writer.Write("DefaultTouchCameraMode", value.DefaultTouchCameraMode);
                writer.Write("DefaultInputType", value.DefaultInputType);
                writer.Write("LockCameraType", value.LockCameraType);
                writer.Write("CameraNearClip", value.CameraNearClip);
                writer.Write("CameraFarClip", value.CameraFarClip);
                writer.Write("OrbitCameraZoomSpeed", value.OrbitCameraZoomSpeed);
                writer.Write("OrbitCameraPanSpeed", value.OrbitCameraPanSpeed);
                writer.Write("OrbitCameraRotateSpeed", value.OrbitCameraRotateSpeed);
                writer.Write("FirstPersonCameraMoveSpeed", value.FirstPersonCameraMoveSpeed);
                writer.Write("FirstPersonCameraSensitivity", value.FirstPersonCameraSensitivity);
                // The stored key is FirstPersonCameraTouchSensitivity even though the field is
                // FreeLookCameraTouchSensitivity; the reader uses the same key, so renaming it on
                // one side only would lose the value.
                writer.Write("FirstPersonCameraTouchSensitivity", value.FreeLookCameraTouchSensitivity);
                writer.Write("FixedCameraSensitivity", value.FixedCameraSensitivity);
                writer.Write("MobileFirstPersonCameraMoveSpeed", value.MobileFirstPersonCameraMoveSpeed);
                writer.Write("MobileFirstPersonCameraSensitivity", value.MobileFirstPersonCameraSensitivity);
                writer.Write("MobileFirstPersonPinchCameraSensitivity", value.MobileFirstPersonPinchCameraSensitivity);
                writer.Write("NavMeshObjects", value.NavMeshObjects);
                writer.Write("NavMeshUserHeight", value.NavMeshUserHeight);
                writer.Write("NavMeshUserRadius", value.NavMeshUserRadius);
                writer.Write("NavMeshUserStepHeight", value.NavMeshUserStepHeight);
                writer.Write("NavMeshUserMaxSlope", value.NavMeshUserMaxSlope);
                writer.Write("NavMeshUserCrouchHeight", value.NavMeshUserCrouchHeight);
            }

            /// <summary>
            /// The version argument is the version of the stored data, and each gate below decides
            /// whether a key exists in data that old. For example, version 185 reads the fixed
            /// sensitivity, takes the touch and pinch sensitivities from Defaults and leaves every
            /// nav-mesh field null.
            /// </summary>
            public override CameraSettingsData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var settings = new CameraSettingsData();
                settings.DefaultCameraMode = reader.Read<CameraType?>("DefaultCameraMode");
                settings.DefaultTouchCameraMode = reader.Read<CameraType?>("DefaultTouchCameraMode");
                settings.DefaultInputType = reader.Read<InputType?>("DefaultInputType");
                settings.LockCameraType = reader.Read<bool?>("LockCameraType");
                settings.CameraNearClip = reader.Read<float?>("CameraNearClip");
                settings.CameraFarClip = reader.Read<float?>("CameraFarClip");
                settings.OrbitCameraZoomSpeed = reader.Read<float?>("OrbitCameraZoomSpeed");
                settings.OrbitCameraPanSpeed = reader.Read<float?>("OrbitCameraPanSpeed");
                settings.OrbitCameraRotateSpeed = reader.Read<float?>("OrbitCameraRotateSpeed");
                settings.FirstPersonCameraMoveSpeed = reader.Read<Vector3?>("FirstPersonCameraMoveSpeed");

                // Data older than 187 lacks this key, and the fallback comes from a Defaults
                // property, so the stored value also depends on DefaultsVersion.GetCurrentValue()
                // at load time.
                if (version < 187)
                {
                    settings.FreeLookCameraTouchSensitivity = Defaults.FreeLookCameraTouchSensitivity;
                }
                else
                {
                    settings.FreeLookCameraTouchSensitivity = reader.Read<
                        Vector2?>("FirstPersonCameraTouchSensitivity");
                }

                settings.FirstPersonCameraSensitivity = reader.Read<Vector2?>("FirstPersonCameraSensitivity");

                // Below 180 the key is absent, so Vector2.one from Defaults is stored instead.
                if (version < 180)
                {
                    settings.FixedCameraSensitivity = Defaults.FixedCameraSensitivity;
                }
                else
                {
                    settings.FixedCameraSensitivity = reader.Read<Vector2?>("FixedCameraSensitivity");
                }

                settings.MobileFirstPersonCameraMoveSpeed = reader.Read<Vector3?>("MobileFirstPersonCameraMoveSpeed");
                settings.MobileFirstPersonCameraSensitivity = reader.Read<Vector2?>("MobileFirstPersonCameraSensitivity");

                // Below 186 the pinch sensitivity is filled with the Defaults value 1f rather than
                // left null.
                if (version < 186)
                {
                    settings.MobileFirstPersonPinchCameraSensitivity = Defaults.MobileFirstPersonCameraPinchSensitivity;
                }
                else
                {
                    settings.MobileFirstPersonPinchCameraSensitivity = reader.Read<float?>("MobileFirstPersonPinchCameraSensitivity");
                }

                // Nav-mesh settings exist only from version 197; older data leaves NavMeshObjects
                // and these four values null, that is, unset.
                if (version >= 197)
                {
                    settings.NavMeshObjects = reader.Read<List<Pid>>("NavMeshObjects");
                    settings.NavMeshUserHeight = reader.Read<float?>("NavMeshUserHeight");
                    settings.NavMeshUserRadius = reader.Read<float?>("NavMeshUserRadius");
                    settings.NavMeshUserStepHeight = reader.Read<float?>("NavMeshUserStepHeight");
                    settings.NavMeshUserMaxSlope = reader.Read<int?>("NavMeshUserMaxSlope");
                }

                // Crouch height is read only from version 248, the same threshold at which the
                // Defaults fallbacks change.
                if (version >= 248)
                {
                    settings.NavMeshUserCrouchHeight = reader.Read<float?>("NavMeshUserCrouchHeight");
                }

                return settings;
            }
        }
    }
}
