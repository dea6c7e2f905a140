/*
 * Captures audio from one FMOD recording driver and forwards it as float blocks through
 * StreamCallback. Play creates a DSP on the global channel and a sound to record into, registers
 * CaptureDspReadCallback, starts recording and runs SetupLatency in the background. That task sets
 * _microphoneReady only once recording is under way and the sound's channel is running. The DSP
 * callback copies each block from FMOD, hands it to SetStreamData while ready, and writes silence
 * back out. SetStreamData substitutes a zeroed buffer when the source is muted or stopped, and
 * Stop releases what Play created.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FMOD;
using ModestTree.Util;
using Unity.Collections;
using UnityEngine;

namespace ModestTree.Util
{
    using Common;

    class FmodMicrophoneSource : IMicrophoneStreamSource
    {
        /// <summary>
        /// 0.1 s, which SetupLatency turns into a 100 ms wait after recording starts.
        /// </summary>
        readonly float _latency = .1f; // max latency in seconds
        readonly string _deviceId;
        readonly int _recordingDeviceIndex;
        readonly AsyncProcessor _asyncProcessor;
        /// <summary>
        /// _playing is true from a successful RecordStart until Stop. _microphoneReady becomes true
        /// only when SetupLatency finishes, and it gates both IsRecording and delivery from the DSP
        /// callback.
        /// </summary>
        bool _microphoneReady;
        bool _playing;
        int _sampleRate;
        /// <summary>
        /// Working buffer reused across DSP callbacks and reallocated whenever the needed size
        /// changes.
        /// </summary>
        float[] _theFloats;

        /// <summary>
        /// Handles returned by FmodApiHelper for the DSP, the recording sound and the playback
        /// channel, passed back to it to release them.
        /// </summary>
        Guid _dspKey;
        Guid _soundKey;
        Guid _channelKey;

        /// <summary>
        /// Zero-filled buffer handed to StreamCallback in place of real data while muted or
        /// stopped. It is persistent native memory, so Stop and SetStreamData dispose it
        /// explicitly.
        /// </summary>
        NativeArray<float> _blankNativeArray;

        public FmodMicrophoneSource(string deviceId, int recordingDeviceIndex, AsyncProcessor asyncProcessor)
        {
            _deviceId = deviceId;
            _recordingDeviceIndex = recordingDeviceIndex;
            _asyncProcessor = asyncProcessor;

        }

        public Action<NativeArray<float>, int, int> StreamCallback
        {
            get; set;
        }

        public bool IsMuted
        {
            get; set;
        }

        public bool IsLooping
        {
            get; set;
        }

        public string DeviceId
        { get { return _deviceId; } }

        public bool IsRecording()
        {
            return _microphoneReady;
        }

        public void Play()
        {
            _microphoneReady = false;
            _blankNativeArray = new NativeArray<float>(1024, Allocator.Persistent);
            FmodApiHelper.DriverInfoResult driverInfo = FmodApiHelper.GetRecordDriverInfo(_recordingDeviceIndex);
            _sampleRate = driverInfo.SystemRate;

            // Example: a driver reporting 44100 Hz is raised to 48000 on standalone builds, while
            // 96000 stays. Elsewhere only a rate of 0 is replaced by 48000.
            if (UnityPlatformHelper.IsStandalone)
            {
                if (_sampleRate < 48000) _sampleRate = 48000;
            }
            else
            {
                if (_sampleRate == 0) _sampleRate = 48000;
            }

            _dspKey = FmodApiHelper.CreateDSPInGlobalChannel();
            _soundKey = FmodApiHelper.CreateSound(_sampleRate, driverInfo.NumberOfChannels);

            FmodApiHelper.RegisterDspCallback(CaptureDspReadCallback);

            if (FmodApiHelper.RecordStart(_recordingDeviceIndex, _soundKey))
            {
                // SetupLatency runs in the background, so Play returns before any data flows, and
                // IsRecording stays false until that task completes.
                _asyncProcessor.Process(SetupLatency(_recordingDeviceIndex));

                _playing = true;
            }
            else
            {
                // Undoes the recording, callback, DSP and sound setup before throwing. _playing is
                // left false, so a later Stop returns immediately.
                FmodApiHelper.RecordStop(_recordingDeviceIndex);
                FmodApiHelper.UnregisterDspCallback(CaptureDspReadCallback);
                FmodApiHelper.DisposeDSP(_dspKey);
                FmodApiHelper.DisposeSound(_soundKey);
                _playing = false;
                throw Assert.CreateException<MicrophoneUnavailableException>("Microphone unavailable. Are you using it in another application?");
            }
        }

        public void Stop()
        {
            // Returns early if Play never succeeded or Stop already ran, so the FMOD handles are
            // released only once.
            if (!_playing)
            {
                return;
            }

            _playing = false;
            _microphoneReady = false;
            FmodApiHelper.RecordStop(_recordingDeviceIndex);
            FmodApiHelper.UnregisterDspCallback(CaptureDspReadCallback);
            FmodApiHelper.DisposeDSP(_dspKey);
            FmodApiHelper.DisposeSound(_soundKey);
            _blankNativeArray.Dispose();

            // clear for possible garbage disposal
            _theFloats = null;
            _blankNativeArray = new NativeArray<float>();
        }

        public void SetStreamData(NativeArray<float> data, int channels, int samplerate)
        {
            if (_playing && !IsMuted)
            {
                StreamCallback?.Invoke(data, channels, samplerate);
            }
            else
            {
                // 'Stand in' for blank voice input, sized to match the incoming data
                if (_blankNativeArray.Length != data.Length)
                {
                    // Matches the incoming block size. For example, a 2048-float block arriving
                    // after the initial 1024-float buffer triggers a new allocation, which
                    // Persistent arrays zero on creation by default.
                    _blankNativeArray.Dispose();
                    _blankNativeArray = new NativeArray<float>(data.Length, Allocator.Persistent);
                }

                StreamCallback?.Invoke(_blankNativeArray, channels, samplerate);
            }
        }

        /// <summary>
        /// Each await is a point where Stop may run, so _playing is rechecked after each delay. The
        /// channel is fetched after 100 ms and unpaused after a further 50 ms. Only then does
        /// _microphoneReady let the DSP callback deliver data.
        /// </summary>
        async Task SetupLatency(int index)
        {
            // wait until system starts to record
            await _asyncProcessor.ProcessAsync(() => FmodApiHelper.RecordingStatus(index));

            // now that the Mic and our app are set up and rolling, 'wait' a bit
            await Task.Delay((int)(_latency * 1000));

            if (!_playing)  // stopped in the meantime
                return;

            _channelKey = FmodApiHelper.PlaySound(index, _soundKey);        // get channel as fast as possible

            await Task.Delay(50);   // not latency dependent but we don't want to read the old buffer, or the presented but not yet recorded buffer

            if (!_playing)  // might have changed during timespan
            {
                FmodApiHelper.RemoveChannelRef(_channelKey);
                return;
            }

            FmodApiHelper.SetChannelPaused(index, _channelKey, false);      // set running
            FmodApiHelper.RemoveChannelRef(_channelKey);
            _microphoneReady = true;
        }

        /// <summary>
        /// Called by FMOD for each DSP read block. It copies length*inchannels interleaved input
        /// floats into _theFloats, stretches short blocks, forwards the data while ready, then
        /// writes silence to the output buffer.
        /// </summary>
        FMOD.RESULT CaptureDspReadCallback(ref FMOD.DSP_STATE dsp_state, IntPtr inbuffer, IntPtr outbuffer, uint length, int inchannels, ref int outchannels)
        {
            try
            {
                // Reads the native function table from the state pointer in order to fetch the
                // DSP's user data.
                FMOD.DSP_STATE_FUNCTIONS functions = (FMOD.DSP_STATE_FUNCTIONS)Marshal.PtrToStructure(dsp_state.functions, typeof(FMOD.DSP_STATE_FUNCTIONS));
                functions.getuserdata(ref dsp_state, out var userData);

                // Working buffer of at least 1024 floats, grown to hold all interleaved samples of
                // the block.
                int needed = Math.Max(1024, (int)length * Math.Max(inchannels, outchannels));
                // Example: length 512 in stereo needs 1024 floats, and length 1024 in stereo needs
                // 2048. Any change in the required size reallocates the buffer.
                if (_theFloats == null || _theFloats.Length != needed)
                {
                    _theFloats = new float[needed];
                }
                Marshal.Copy(inbuffer, _theFloats, 0, (int)length * inchannels);

                // The loop runs downwards so each source index i/2 is read before it is
                // overwritten. Indices 1023 and 1022 both take old index 511, and so on down to 0,
                // which doubles the first 512 values across all 1024 slots.
                if (length * inchannels < 1024)
                {
                    // stretch short input to fill the whole buffer
                    for (int i = 1023; i >= 0; i--)
                    {
                        _theFloats[i] = _theFloats[i / 2];
                    }
                }

                // don't handle data until the microphone is fully ready
                if (_microphoneReady)
                {
                    // Copies the full length of _theFloats, not only this block. The native copy
                    // is disposed as soon as SetStreamData returns, so listeners must copy any
                    // data they keep.
                    NativeArray<float> data = new NativeArray<float>(_theFloats, Allocator.Persistent);
                    // Passed with the input channel count at the chosen rate.
                    SetStreamData(data, inchannels, _sampleRate);
                    data.Dispose();
                }

                // Clears the output span and copies it to outbuffer, so the DSP passes silence
                // onward and the captured audio leaves only through StreamCallback.
                Array.Clear(_theFloats, 0, (int)length * outchannels);
                Marshal.Copy(_theFloats, 0, outbuffer, (int)length * outchannels);
            }
            catch (Exception e)
            {
                // Exceptions are logged and reported to FMOD as ERR_PLUGIN rather than propagating
                // into the native caller.
                Log.Error("FmodMicrophoneSource - CaptureDspReadCallback - error {0}", e);
                return RESULT.ERR_PLUGIN;
            }

            return RESULT.OK;
        }

    }
}
