/*
 * Holds the user-facing 3D gizmo options as reactive properties and converts them to and from a
 * serialized form keyed by field name. Each public property reads or writes the Value of a private
 * ReactiveProperty, and the matching Stream getter hands out that same property as an observable,
 * so subscribers see every change made through the setters, including changes made by the
 * deserializer. The serializer writes all seven settings. When reading, data older than version
 * 111 has no angle-snap entries, so those two settings get fixed values instead.
 */
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class Gizmo3dUserSettingsSerializer : SerializerSimple<Gizmo3dUserSettings>
    {
        public Gizmo3dUserSettingsSerializer()
        {
        }

        /// <summary>
        /// Writes every setting under a string key, including the two angle-snap entries that
        /// DeserializeContents reads only for version 111 and later. Each key must stay identical
        /// to the one used when reading.
        /// </summary>
        public override void SerializeConstructor(Gizmo3dUserSettings value, ISerializationWriter writer)
        {
            writer.Write("Mode", value.Mode);
            writer.Write("MoveSpace", value.MoveSpace);
            writer.Write("RotateSpace", value.RotateSpace);
            writer.Write("RotateCenterType", value.RotateCenterType);
            writer.Write("ScaleUniformly", value.ScaleUniformly);
            writer.Write("AngleSnap", value.AngleSnap);
            writer.Write("AngleSnapValue", value.AngleSnapValue);
        }

        /// <summary>
        /// Fills an existing instance rather than creating one. Each assignment goes through the
        /// public setter, so the AngleSnapValue clamp applies to stored data too.
        /// </summary>
        public override void DeserializeContents(Gizmo3dUserSettings value, int version, ISerializationReader reader)
        {
            value.Mode = reader.Read<Gizmo3dModes>("Mode");
            value.MoveSpace = reader.Read<Gizmo3dSpaces>("MoveSpace");
            value.RotateSpace = reader.Read<Gizmo3dSpaces>("RotateSpace");
            value.RotateCenterType = reader.Read<Gizmo3dRotateCenterTypes>("RotateCenterType");
            value.ScaleUniformly = reader.Read<bool>("ScaleUniformly");

            // Data written before version 111 has no AngleSnap or AngleSnapValue entries, so they
            // are not read and fixed values are assigned instead.
            if (version >= 111)
            {
                value.AngleSnap = reader.Read<bool>("AngleSnap");
                value.AngleSnapValue = reader.Read<float>("AngleSnapValue");
            }
            else
            {
                value.AngleSnap = false;
                // 15.0 is above the setter's minimum of 5.0, so it is stored unchanged.
                value.AngleSnapValue = 15.0f;
            }
        }
    }

    // Gizmo3dUserSettings is a model that stores all the options that are exposed to the user in
    // some way
    public class Gizmo3dUserSettings
    {
        public Gizmo3dModes Mode
        {
            get
            {
                return _mode.Value;
            }
            set
            {
                _mode.Value = value;
            }
        }

        public Gizmo3dSpaces MoveSpace
        {
            get
            {
                return _moveSpace.Value;
            }
            set
            {
                _moveSpace.Value = value;
            }
        }

        public Gizmo3dSpaces RotateSpace
        {
            get
            {
                return _rotateSpace.Value;
            }
            set
            {
                _rotateSpace.Value = value;
            }
        }

        public Gizmo3dRotateCenterTypes RotateCenterType
        {
            get
            {
                return _rotateCenterType.Value;
            }
            set
            {
                _rotateCenterType.Value = value;
            }
        }

        public bool ScaleUniformly
        {
            get
            {
                return _scaleUniformly.Value;
            }
            set
            {
                _scaleUniformly.Value = value;
            }
        }

        public bool AngleSnap
        {
            get
            {
                return _angleSnap.Value;
            }
            set
            {
                _angleSnap.Value = value;
            }
        }

        public float AngleSnapValue
        {
            get
            {
                return _angleSnapValue.Value;
            }
            set
            {
                // Values below 5.0 are raised to 5.0. For example, 2.5 or -10 is stored as 5.0,
                // while 7.0 is kept as 7.0.
                if (value < 5.0f)
                {
                    _angleSnapValue.Value = 5.0f;
                }
                else
                {
                    _angleSnapValue.Value = value;
                }
            }
        }

        /// <summary>
        /// Returns the backing ReactiveProperty itself, not a copy. Subscribers therefore observe
        /// the same object the setters write to.
        /// </summary>
        public IObservableRx<Gizmo3dModes> ModeChangeStream
        {
            get
            {
                return _mode;
            }
        }

        public IObservableRx<bool> ScaleUniformlyStream
        {
            get
            {
                return _scaleUniformly;
            }
        }

        public IObservableRx<Gizmo3dSpaces> MoveSpaceStream
        {
            get
            {
                return _moveSpace;
            }
        }

        public IObservableRx<Gizmo3dSpaces> RotateSpaceStream
        {
            get
            {
                return _rotateSpace;
            }
        }

        public IObservableRx<Gizmo3dRotateCenterTypes> RotateCenterTypeStream
        {
            get
            {
                return _rotateCenterType;
            }
        }

        public IObservableRx<bool> AngleSnapStream
        {
            get
            {
                return _angleSnap;
            }
        }

        public IObservableRx<float> AngleSnapValueStream
        {
            get
            {
                return _angleSnapValue;
            }
        }

        /// <summary>
        /// Each field starts at its type's default, such as false, 0 or the first enum value.
        /// Because this initializer bypasses the setter, AngleSnapValue starts at 0 and not at the
        /// 5.0 minimum. The fields are readonly, so the streams handed out above stay bound to the
        /// same objects for the instance's whole life.
        /// </summary>
        readonly ReactiveProperty<Gizmo3dModes> _mode = new ReactiveProperty<Gizmo3dModes>();
        readonly ReactiveProperty<bool> _scaleUniformly = new ReactiveProperty<bool>();
        readonly ReactiveProperty<Gizmo3dSpaces> _moveSpace = new ReactiveProperty<Gizmo3dSpaces>();
        readonly ReactiveProperty<Gizmo3dSpaces> _rotateSpace = new ReactiveProperty<Gizmo3dSpaces>();
        readonly ReactiveProperty<Gizmo3dRotateCenterTypes> _rotateCenterType = new ReactiveProperty<Gizmo3dRotateCenterTypes>();
        readonly ReactiveProperty<bool> _angleSnap = new ReactiveProperty<bool>();
        readonly ReactiveProperty<float> _angleSnapValue = new ReactiveProperty<float>();
    }
}
