// Stand-in of the game engine's video player: keeps its source, target and settings and its
// play state; it decodes no frames, and a prepare completes at once.
using System;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;

        AudioSource[] m_TargetAudioSources = new AudioSource[0];
        bool[] m_Muted = new bool[0];
        bool[] m_EnabledTracks = new bool[0];

        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying;
        public double time { get; set; }
        /// <summary>
        /// Always 0 here, since no source is opened, where Unity reports the tracks of the prepared
        /// source.
        /// </summary>
        public ushort audioTrackCount => 0;

        public ushort controlledAudioTrackCount
        {
            get => (ushort)m_Muted.Length;
            set
            {
                Array.Resize(ref m_Muted, value);
                Array.Resize(ref m_EnabledTracks, value);
                Array.Resize(ref m_TargetAudioSources, value);
            }
        }

        public Texture texture => isPrepared ? targetTexture : null;

        public void Prepare()
        {
            if (isPrepared) return;
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }

        public void Play()
        {
            Prepare();
            isPlaying = true;
            started?.Invoke(this);
        }

        public void Pause() { isPlaying = false; }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            time = 0;
        }

        void Grow(ushort trackIndex)
        {
            if (trackIndex >= m_Muted.Length) controlledAudioTrackCount = (ushort)(trackIndex + 1);
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { Grow(trackIndex); m_EnabledTracks[trackIndex] = enabled; }
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { Grow(trackIndex); m_Muted[trackIndex] = mute; }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { Grow(trackIndex); m_TargetAudioSources[trackIndex] = source; }
    }
}
