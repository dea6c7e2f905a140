/*
 * Holds optional camera and input preferences, null meaning unset, with a Defaults class giving a
 * fallback for every field and a Serializer that writes and reads all thirteen fields under
 * matching string keys. It has no Apply or Clear, so values are set directly or by deserializing.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraSettingsData
    {
        public CameraType? DefaultCameraMode;
        public CameraType? DefaultTouchCameraMode;
        public InputType? DefaultInputType;
        public bool? LockCameraType;

        /// <summary>
        /// Near and far clip distances default to 0.01 and 1000; they are stored separately, and
        /// nothing here keeps the near value below the far one.
        /// </summary>
        public float? CameraNearClip;
        public float? CameraFarClip;

        public float? OrbitCameraZoomSpeed;
        public float? OrbitCameraPanSpeed;
        public float? OrbitCameraRotateSpeed;

        /// <summary>
        /// Move speed is a Vector3 and sensitivity a Vector2, so each component can hold its own
        /// value; every component defaults to 1.
        /// </summary>
        public Vector3? FirstPersonCameraMoveSpeed;
        public Vector2? FirstPersonCameraSensitivity;

        /// <summary>
        /// The mobile pair mirrors the first-person pair with its own fields and defaults, so
        /// changing one pair leaves the other as it is.
        /// </summary>
        public Vector3? MobileFirstPersonCameraMoveSpeed;
        public Vector2? MobileFirstPersonCameraSensitivity;

        /// <summary>
        /// OnScreenFirstPerson is the default for DefaultTouchCameraMode, while DefaultCameraMode
        /// defaults to FirstPerson.
        /// </summary>
        public enum CameraType
        {
            Orbit,
            FirstPerson,
            OnScreenFirstPerson
        }

        public enum InputType
        {
            MouseKeyboard,
            Touch
        }

        /// <summary>
        /// These are mutable statics, so assigning to one changes the fallback for every reader in
        /// the process.
        /// </summary>
        public static class Defaults
        {
            public static CameraType DefaultCameraMode = CameraType.FirstPerson;
            public static CameraType DefaultTouchCameraMode = CameraType.OnScreenFirstPerson;
            public static InputType DefaultInputType = InputType.MouseKeyboard;
            public static bool LockCameraType = false;

            public static float CameraNearClip = 0.01f;
            public static float CameraFarClip = 1000;

            public static float OrbitCameraZoomSpeed = 1;
            public static float OrbitCameraPanSpeed = 1;
            public static float OrbitCameraRotateSpeed = 1;

            public static Vector3 FirstPersonCameraMoveSpeed = Vector3.one;
            public static Vector2 FirstPersonCameraSensitivity = Vector2.one;

            public static Vector3 MobileFirstPersonCameraMoveSpeed = Vector3.one;
            public static Vector2 MobileFirstPersonCameraSensitivity = Vector2.one;
        }

        /// <summary>
        /// Each key string here must match the one read in DeserializeConstructor for that field to
        /// come back.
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

                writer.Write("MobileFirstPersonCameraMoveSpeed", value.MobileFirstPersonCameraMoveSpeed);
                writer.Write("MobileFirstPersonCameraSensitivity", value.MobileFirstPersonCameraSensitivity);
            }

            /// <summary>
            /// The version argument is not read; all thirteen keys are read for every version.
            /// </summary>
            public override CameraSettingsData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new CameraSettingsData()
                {
                    DefaultCameraMode = reader.Read<CameraType?>("DefaultCameraMode"),
                    DefaultTouchCameraMode = reader.Read<CameraType?>("DefaultTouchCameraMode"),
                    DefaultInputType = reader.Read<InputType?>("DefaultInputType"),
                    LockCameraType = reader.Read<bool?>("LockCameraType"),

                    CameraNearClip = reader.Read<float?>("CameraNearClip"),
                    CameraFarClip = reader.Read<float?>("CameraFarClip"),

                    OrbitCameraZoomSpeed = reader.Read<float?>("OrbitCameraZoomSpeed"),
                    OrbitCameraPanSpeed = reader.Read<float?>("OrbitCameraPanSpeed"),
                    OrbitCameraRotateSpeed = reader.Read<float?>("OrbitCameraRotateSpeed"),

                    FirstPersonCameraMoveSpeed = reader.Read<Vector3?>("FirstPersonCameraMoveSpeed"),
                    FirstPersonCameraSensitivity = reader.Read<Vector2?>("FirstPersonCameraSensitivity"),

                    MobileFirstPersonCameraMoveSpeed = reader.Read<Vector3?>("MobileFirstPersonCameraMoveSpeed"),
                    MobileFirstPersonCameraSensitivity = reader.Read<Vector2?>("MobileFirstPersonCameraSensitivity"),
                };
            }
        }
    }
}
