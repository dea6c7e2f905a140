// Stand-in of the FMOD audio engine's core objects (namespace FMOD): a device with no sound output
// and one connected record driver. Systems, sounds, channels, channel groups and DSPs keep their
// state; nothing is heard. Recording delivers no microphone frames unless they are fed through
// Factory.FeedRecordDriver: fed samples then pass, in blocks, through the read callbacks of the
// DSPs on the master channel group of every system that is recording on that driver.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FMOD
{
    public static class Factory
    {
        internal const int RecordDriverCount = 1;
        internal const int RecordDriverRate = 48000;
        const int BlockLength = 1024;

        static readonly List<SystemState> _systems = new List<SystemState>();

        public static RESULT System_Create(out System system)
        {
            var state = new SystemState();
            lock (_systems)
            {
                _systems.Add(state);
            }
            system = new System(state);
            return RESULT.OK;
        }

        internal static void Remove(SystemState state)
        {
            lock (_systems)
            {
                _systems.Remove(state);
            }
        }

        /// <summary>
        /// Stand-in only: the microphone of record driver id hands over these mono samples.
        /// </summary>
        public static void FeedRecordDriver(int id, float[] samples)
        {
            SystemState[] systems;
            lock (_systems)
            {
                systems = _systems.ToArray();
            }

            var inBuffer = Marshal.AllocHGlobal(BlockLength * sizeof(float));
            var outBuffer = Marshal.AllocHGlobal(BlockLength * sizeof(float));
            try
            {
                foreach (var system in systems)
                {
                    for (int start = 0; start < samples.Length; start += BlockLength)
                    {
                        var length = Math.Min(BlockLength, samples.Length - start);
                        Marshal.Copy(samples, start, inBuffer, length);
                        system.Mix(id, inBuffer, outBuffer, (uint)length);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(inBuffer);
                Marshal.FreeHGlobal(outBuffer);
            }
        }
    }

    internal class SystemState
    {
        public readonly object Lock = new object();
        public bool Initialized;
        public SYSTEM_CALLBACK Callback;
        public ChannelGroupState Master = new ChannelGroupState();
        public readonly Dictionary<int, SoundState> Recording = new Dictionary<int, SoundState>();
        public readonly Dictionary<int, uint> RecordPositions = new Dictionary<int, uint>();

        /// <summary>
        /// Unlike FMOD, recorded samples are never written into the target sound; only the record
        /// position moves. It wraps at the sound's length counted in floats: Length 96000 bytes
        /// gives 24000, so feeding 30000 samples leaves the position at 6000. The block then goes
        /// to the master group's DSPs whether or not anything plays.
        /// </summary>
        public void Mix(int id, IntPtr inBuffer, IntPtr outBuffer, uint length)
        {
            DspState[] dsps;
            lock (Lock)
            {
                if (!Initialized || !Recording.TryGetValue(id, out var sound))
                {
                    return;
                }
                RecordPositions.TryGetValue(id, out var position);
                var soundLength = Math.Max(1u, sound.Length / sizeof(float));
                RecordPositions[id] = (position + length) % soundLength;
            }
            lock (Master.Dsps)
            {
                dsps = Master.Dsps.ToArray();
            }

            foreach (var dsp in dsps)
            {
                dsp.Read(inBuffer, outBuffer, length);
            }
        }
    }

    internal class SoundState
    {
        public uint Length;
        public bool Released;
    }

    internal class ChannelGroupState
    {
        public readonly List<DspState> Dsps = new List<DspState>();
    }

    internal class ChannelState
    {
        public bool Paused;
    }

    internal class DspState
    {
        static readonly Dictionary<IntPtr, DspState> _byInstance = new Dictionary<IntPtr, DspState>();
        static readonly DSP_GETUSERDATA_FUNC _getUserData = GetUserData;
        static readonly IntPtr _functions = CreateFunctions();
        static long _nextInstance;

        readonly IntPtr _instance;
        public readonly DSP_DESCRIPTION Description;
        public bool Released;

        public DspState(DSP_DESCRIPTION description)
        {
            Description = description;
            lock (_byInstance)
            {
                _instance = new IntPtr(++_nextInstance);
                _byInstance.Add(_instance, this);
            }
        }

        public void Release()
        {
            Released = true;
            lock (_byInstance)
            {
                _byInstance.Remove(_instance);
            }
        }

        public void Read(IntPtr inBuffer, IntPtr outBuffer, uint length)
        {
            if (Released || Description.read == null)
            {
                return;
            }
            var state = new DSP_STATE { instance = _instance, functions = _functions };
            int outChannels = 1;
            // Every read call gets one input and one output channel here, whatever the format of
            // the sound or driver.
            Description.read(ref state, inBuffer, outBuffer, length, 1, ref outChannels);
        }

        static IntPtr CreateFunctions()
        {
            var functions = new DSP_STATE_FUNCTIONS { getuserdata = _getUserData };
            var pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DSP_STATE_FUNCTIONS)));
            Marshal.StructureToPtr(functions, pointer, false);
            return pointer;
        }

        static RESULT GetUserData(ref DSP_STATE dspState, out IntPtr userdata)
        {
            lock (_byInstance)
            {
                if (_byInstance.TryGetValue(dspState.instance, out var dsp))
                {
                    userdata = dsp.Description.userdata;
                    return RESULT.OK;
                }
            }
            userdata = IntPtr.Zero;
            return RESULT.ERR_INVALID_HANDLE;
        }
    }

    public struct System
    {
        SystemState _state;

        internal System(SystemState state)
        {
            _state = state;
        }

        /// <summary>
        /// maxchannels, flags and extradriverdata are ignored; only the initialized flag is set.
        /// </summary>
        public RESULT init(int maxchannels, INITFLAGS flags, IntPtr extradriverdata)
        {
            if (_state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            _state.Initialized = true;
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (_state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            lock (_state.Lock)
            {
                _state.Initialized = false;
                _state.Recording.Clear();
            }
            Factory.Remove(_state);
            return RESULT.OK;
        }

        public void clearHandle()
        {
            _state = null;
        }

        /// <summary>
        /// Only checks the handle here, and no callback is fired, unlike FMOD's update, which does
        /// the system's periodic work and fires its callbacks.
        /// </summary>
        public RESULT update()
        {
            return Check();
        }

        /// <summary>
        /// Stores the callback, but this stub never invokes it, and callbackmask is ignored.
        /// </summary>
        public RESULT setCallback(SYSTEM_CALLBACK callback, SYSTEM_CALLBACK_TYPE callbackmask)
        {
            if (_state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            _state.Callback = callback;
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            var result = Check();
            channelgroup = result == RESULT.OK ? new ChannelGroup(_state.Master) : default(ChannelGroup);
            return result;
        }

        public RESULT getOutput(out OUTPUTTYPE output)
        {
            output = OUTPUTTYPE.NOSOUND;
            return Check();
        }

        public RESULT getRecordNumDrivers(out int numdrivers, out int numconnected)
        {
            var result = Check();
            numdrivers = result == RESULT.OK ? Factory.RecordDriverCount : 0;
            numconnected = numdrivers;
            return result;
        }

        /// <summary>
        /// namelen is ignored, and the name, rate and mono layout are fixed values of this stub.
        /// </summary>
        public RESULT getRecordDriverInfo(int id, out string name, int namelen, out Guid guid, out int systemrate, out SPEAKERMODE speakermode, out int speakermodechannels, out DRIVER_STATE state)
        {
            name = null;
            guid = Guid.Empty;
            systemrate = 0;
            speakermode = SPEAKERMODE.DEFAULT;
            speakermodechannels = 0;
            state = 0;

            var result = CheckRecordDriver(id);
            if (result != RESULT.OK)
            {
                return result;
            }
            name = "Default";
            guid = new Guid(id + 1, 0, 0, new byte[8]);
            systemrate = Factory.RecordDriverRate;
            speakermode = SPEAKERMODE.MONO;
            speakermodechannels = 1;
            state = DRIVER_STATE.CONNECTED | DRIVER_STATE.DEFAULT;
            return RESULT.OK;
        }

        /// <summary>
        /// Only exinfo.length is kept. name_or_data, mode and the sample format are ignored, and no
        /// audio data is held.
        /// </summary>
        public RESULT createSound(IntPtr name_or_data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound)
        {
            var result = Check();
            sound = result == RESULT.OK ? new Sound(new SoundState { Length = exinfo.length }) : default(Sound);
            return result;
        }

        public RESULT createDSP(ref DSP_DESCRIPTION description, out DSP dsp)
        {
            var result = Check();
            dsp = result == RESULT.OK ? new DSP(new DspState(description)) : default(DSP);
            return result;
        }

        public RESULT recordStart(int id, Sound sound, bool loop)
        {
            var result = CheckRecordDriver(id);
            if (result != RESULT.OK)
            {
                return result;
            }
            if (sound.State == null || sound.State.Released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            lock (_state.Lock)
            {
                _state.Recording[id] = sound.State;
                _state.RecordPositions[id] = 0;
            }
            return RESULT.OK;
        }

        public RESULT recordStop(int id)
        {
            var result = CheckRecordDriver(id);
            if (result == RESULT.OK)
            {
                lock (_state.Lock)
                {
                    _state.Recording.Remove(id);
                }
            }
            return result;
        }

        public RESULT isRecording(int id, out bool recording)
        {
            recording = false;
            var result = CheckRecordDriver(id);
            if (result == RESULT.OK)
            {
                lock (_state.Lock)
                {
                    recording = _state.Recording.ContainsKey(id);
                }
            }
            return result;
        }

        public RESULT getRecordPosition(int id, out uint position)
        {
            position = 0;
            var result = CheckRecordDriver(id);
            if (result == RESULT.OK)
            {
                lock (_state.Lock)
                {
                    _state.RecordPositions.TryGetValue(id, out position);
                }
            }
            return result;
        }

        /// <summary>
        /// The channelgroup argument is ignored and the returned channel is never mixed, unlike
        /// FMOD, which plays the sound through that group.
        /// </summary>
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default(Channel);
            var result = Check();
            if (result != RESULT.OK)
            {
                return result;
            }
            if (sound.State == null || sound.State.Released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            channel = new Channel(new ChannelState { Paused = paused });
            return RESULT.OK;
        }

        RESULT Check()
        {
            if (_state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            return _state.Initialized ? RESULT.OK : RESULT.ERR_UNINITIALIZED;
        }

        RESULT CheckRecordDriver(int id)
        {
            var result = Check();
            if (result == RESULT.OK && (id < 0 || id >= Factory.RecordDriverCount))
            {
                return RESULT.ERR_INVALID_PARAM;
            }
            return result;
        }
    }

    public struct Sound
    {
        internal readonly SoundState State;

        internal Sound(SoundState state)
        {
            State = state;
        }

        public RESULT release()
        {
            if (State == null || State.Released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            State.Released = true;
            return RESULT.OK;
        }
    }

    public struct Channel
    {
        readonly ChannelState _state;

        internal Channel(ChannelState state)
        {
            _state = state;
        }

        public RESULT setPaused(bool paused)
        {
            if (_state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            _state.Paused = paused;
            return RESULT.OK;
        }
    }

    public struct ChannelGroup
    {
        ChannelGroupState _state;

        internal ChannelGroup(ChannelGroupState state)
        {
            _state = state;
        }

        public RESULT addDSP(int index, DSP dsp)
        {
            if (_state == null || dsp.State == null || dsp.State.Released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            lock (_state.Dsps)
            {
                _state.Dsps.Insert(Math.Min(Math.Max(index, 0), _state.Dsps.Count), dsp.State);
            }
            return RESULT.OK;
        }

        public RESULT removeDSP(DSP dsp)
        {
            if (_state == null || dsp.State == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            lock (_state.Dsps)
            {
                return _state.Dsps.Remove(dsp.State) ? RESULT.OK : RESULT.ERR_INVALID_PARAM;
            }
        }

        public void clearHandle()
        {
            _state = null;
        }
    }

    public struct DSP
    {
        internal readonly DspState State;

        internal DSP(DspState state)
        {
            State = state;
        }

        public RESULT release()
        {
            if (State == null || State.Released)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            State.Release();
            return RESULT.OK;
        }
    }
}
