// Stand-in of the game engine's audio (AudioSource, AudioClip, AudioListener, Microphone,
// AudioSettings): sources keep their settings and play state, clips keep their samples; no sound
// is made and no microphone is present.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] m_Data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) =>
            Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);

        /// <summary>
        /// The stream flag and both callbacks are ignored, so the samples start as zeros and are
        /// never pulled from a reader. Unity instead calls the PCM reader callback to fill the
        /// clip's data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            for (var i = 0; i < data.Length; i++)
                data[i] = m_Data.Length > 0 ? m_Data[(offsetSamples * channels + i) % m_Data.Length] : 0f;
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            for (var i = 0; i < data.Length && m_Data.Length > 0; i++)
                m_Data[(offsetSamples * channels + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        float m_StartTime;
        bool m_Paused;
        bool m_Playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>Playing until the clip's length has passed (for ever when looping).</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_Paused) return false;
                if (loop || clip == null) return m_Playing;
                return time < clip.length;
            }
        }

        public float time
        {
            // Playback position here advances one second per second of Time.time whatever pitch
            // holds. In Unity, pitch speeds up or slows down the playback position.
            get => m_Playing ? (m_Paused ? m_PausedAt : Time.time - m_StartTime) : 0f;
            set { m_StartTime = Time.time - value; m_PausedAt = value; }
        }

        float m_PausedAt;

        public void Play() { m_Playing = true; m_Paused = false; m_StartTime = Time.time; }
        public void Stop() { m_Playing = false; m_Paused = false; }
        public void Pause() { if (m_Playing && !m_Paused) { m_PausedAt = time; m_Paused = true; } }
        public void UnPause() { if (m_Paused) { m_StartTime = Time.time - m_PausedAt; m_Paused = false; } }
        /// <summary>
        /// Both PlayOneShot overloads are empty here, so nothing plays and isPlaying does not
        /// change. Unity plays the clip once, alongside whatever the source is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public sealed class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 here, whereas Unity reports the sample rate of the current output device.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    /// <summary>No microphone is present.</summary>
    public sealed class Microphone
    {
        public static string[] devices => new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => null;
        public static void End(string deviceName) { }
        public static bool IsRecording(string deviceName) => false;
        public static int GetPosition(string deviceName) => 0;
    }
}
