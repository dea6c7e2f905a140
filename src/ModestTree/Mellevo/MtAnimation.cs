/*
 * Holds an imported animation as a name, a length, a framerate, a set of property curves and a set
 * of named clips, and gives each of these types a serializer that writes and reads the fields
 * under fixed string keys. Keyframe times are kept normalized to 0..1.
 * MtModelUtil.CreateUnityAnimation multiplies them by Length to turn them back into clip time.
 * When older data is read (version below 70), the animation serializer upgrades it in place. It
 * divides keyframe times by Length, assumes 60 FPS and builds one clip that covers the whole 0..1
 * range.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using ModestTree;

namespace ModestTree.Mellevo
{
	public class MtAnimation
	{
		private String _name;
		/// <summary>
		/// Scale between normalized keyframe times and clip time: the legacy upgrade divides by it
		/// and CreateUnityAnimation multiplies by it.
		/// </summary>
		private float _length;
		/// <summary>
		/// Stays 0 until it is set or deserialized; CreateUnityAnimation copies it straight into
		/// the clip's frameRate.
		/// </summary>
		private float _framerate = 0.0f;
		/// <summary>
		/// Each curve's keyframe times are in the normalized 0..1 range, not in clip time.
		/// </summary>
		private MtCurve[] _curves;
		/// <summary>
		/// Named sub-ranges of the animation; the legacy upgrade fills this with a single clip from
		/// 0 to 1.
		/// </summary>
		private MtClip[] _clips;

		public string Name
		{
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
		}

        public float Length
        {
            get
            {
                return _length;
            }
            set
            {
                _length = value;
            }
        }

        public float Framerate
        {
            get
            {
                return _framerate;
            }
            set
            {
                _framerate = value;
            }
        }

        public MtCurve[] Curves
        {
            get
            {
                return _curves;
            }
            set
            {
                _curves = value;
            }
        }

        public MtClip[] Clips
        {
            get
            {
                return _clips;
            }
            set
            {
                _clips = value;
            }
        }

        public class Serializer : SerializerSimple<MtAnimation>
        {
            public override void SerializeContents(MtAnimation value, ISerializationWriter writer)
            {
                // These string keys are the ones DeserializeContents reads back, so renaming a key
                // makes existing data unreadable under the new name.
                writer.Write("Name", value._name);
                writer.Write("Length", value._length);
                writer.Write("Framerate", value._framerate);
                writer.Write("Curves", value._curves);
                writer.Write("Clips", value._clips);
            }

            public override void DeserializeContents(MtAnimation value, int version, ISerializationReader reader)
            {
                value._name = reader.Read<String>("Name");
                value._length = reader.Read<float>("Length");

                // Data below version 70 has no Framerate or Clips entries and stores keyframe
                // times unscaled, so this branch has to build or derive all three.
                if(version < 70)
                {
                    //Clips and framerate are new in version 70.
                    //Previous imports they were set to the framerate at which they were exported, but there is no way to know what that is.
                    //60 FPS was the default framerate for exporting at that time so we can assume that is the case.
                    value._framerate = 60.0f;
                    // Curves must be read after Length, because the loop below divides by it.
                    value._curves = reader.Read<MtCurve[]>("Curves");

                    // Normalizes each legacy time by the animation length, e.g. Length 2 and a
                    // stored time of 0.5 give 0.25. With a Length of 0, float division yields
                    // non-finite times.
                    foreach(MtCurve curve in value._curves)
                    {
                        for(int i = 0; i < curve.Keyframes.Length; i++)
                        {
                            // Keyframe is a struct, but indexing the array writes the element in
                            // place, so the new time is kept; copying the element into a local
                            // first would lose the change.
                            curve.Keyframes[i].time = curve.Keyframes[i].time / value._length;
                        }
                    }

                    //Without clips, initialize a single clip
                    value._clips = new MtClip[1];
                    // The one clip is named after the animation and spans the whole normalized
                    // range, so older data still exposes a playable clip.
                    value._clips[0] = new MtClip();
                    value._clips[0].Name = value._name;
                    value._clips[0].StartTime = 0.0f;
                    value._clips[0].EndTime = 1.0f;
                }
                else
                {
                    //All data added to version 70
                    value._framerate = reader.Read<float>("Framerate");
                    // Version 70 and later stores keyframe times already normalized, so they are
                    // read as they are without rescaling.
                    value._curves = reader.Read<MtCurve[]>("Curves");
                    value._clips = reader.Read<MtClip[]>("Clips");
                }
            }
        }
	}

    /// <summary>
    /// A named part of an animation given as a start and end time. The legacy upgrade sets these to
    /// 0 and 1, the same normalized scale used for keyframe times.
    /// </summary>
    public class MtClip
    {
        private string _name;
        private float _startTime;
        private float _endTime;

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public float StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                _startTime = value;
            }
        }

        public float EndTime
        {
            get
            {
                return _endTime;
            }
            set
            {
                _endTime = value;
            }
        }

        public class Serializer : SerializerSimple<MtClip>
        {
            public override void SerializeContents(MtClip value, ISerializationWriter writer)
            {
                writer.Write("Name", value._name);
                writer.Write("StartTime", value._startTime);
                writer.Write("EndTime", value._endTime);
            }

            public override void DeserializeContents(MtClip value, int version, ISerializationReader reader)
            {
                value._name = reader.Read<string>("Name");
                value._startTime = reader.Read<float>("StartTime");
                value._endTime = reader.Read<float>("EndTime");
            }
        }
    }

    /// <summary>
    /// One animated property: Path and Property identify the target, and Keyframes carries the
    /// value over normalized time. CreateUnityAnimation resolves Property through MtAnimationUtil.
    /// </summary>
    public class MtCurve
    {
        public String Path;
        public String Property;
        public Keyframe[] Keyframes;

        public class Serializer : SerializerSimple<MtCurve>
        {
            public override void SerializeContents(MtCurve value, ISerializationWriter writer)
            {
                writer.Write("Path", value.Path);
                writer.Write("Property", value.Property);
                writer.Write("Keyframes", value.Keyframes);
            }

            public override void DeserializeContents(MtCurve value, int version, ISerializationReader reader)
            {
                value.Path = reader.Read<String>("Path");
                value.Property = reader.Read<String>("Property");
                value.Keyframes = reader.Read<Keyframe[]>("Keyframes");
            }
        }
    }
}
