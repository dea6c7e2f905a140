using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree;
using AOT;
using UnityEngine;
using FMOD;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ModestTree.Util
{
    // This is the implementation of the work around for the Unity on Windows Audio Thread problem
    // without this you will get crashes related to FMOD preforming operations within the DSP Callback
    // which is removed from the unity thread.
    // this details a working c# way to do this here: https://www.fmod.com/resources/documentation-api?version=2.0&page=platforms-desktop.html#dspcallback

    // this class wraps the FMOD C# api, the reason for not using FMOD Studio is for smoother running Low Latency
    public class FmodApiHelper
    {
        /// <summary>
        /// This lock guards only Initialize and Uninitialize. No other method takes it.
        /// </summary>
        private static object _lock = new object();

        private bool _initialized;

        FMOD.System _coreSystem;

        ChannelGroup _masterChannelGroup;
        /// <summary>
        /// Keys are random Guids. Each entry stays here until its matching Dispose or Remove call.
        /// </summary>
        private readonly Dictionary<Guid, Sound> _sounds = new Dictionary<Guid, Sound>();
        private readonly Dictionary<Guid, DSP> _dsps = new Dictionary<Guid, DSP>();
        private readonly Dictionary<Guid, Channel> _channels = new Dictionary<Guid, Channel>();

        // Formula taken from https://www.fmod.com/docs/2.00/api/core-api-common.html#fmod_create_sound_ex_info
        // for buffer size for captureSound
        // length = numChannels * size / sizeof(raw format); to divide, we use bytes per millisecond to calculate length
        private const int MaxChannelCapacity = 256;
        /// <summary>
        /// This event is raised from FMOD's mixer thread through CaptureDspReadCallback.
        /// </summary>
        private event FMOD.DSP_READ_CALLBACK OnDspCallback;

        // Delegates handed to native code are held here so they stay alive while FMOD may call them.
        private static readonly FMOD.DSP_READ_CALLBACK _captureDspReadCallback = CaptureDspReadCallback;
        private static readonly FMOD.DEBUG_CALLBACK _debugCallback = DEBUG_CALLBACK;
        private static readonly FMOD.SYSTEM_CALLBACK _errorCallback = ERROR_CALLBACK;

        private readonly List<DriverInfo> _driversCache = new List<DriverInfo>();

        const int MaxDeviceNameStringCapacity = 256;
        
        public class DriverInfoResult
        {
            public int SystemRate;
            public int NumberOfChannels;
            public string MicName;
            public Guid DeviceGuid;
            public FMOD.SPEAKERMODE SpeakerMode;
            public FMOD.DRIVER_STATE DriverState;
        }
        
        public class DeviceCapsResult
        {
            public int Min;
            public int Max;
        }

        
        private class DriverInfo
        {
            public int Index;
            public string Name;
            public DriverInfoResult Result;
        }

        /// <summary>
        /// Created on first use, and created again after Uninitialize clears it.
        /// </summary>
        private static FmodApiHelper _instance; 
        private static FmodApiHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FmodApiHelper();
                }
                return _instance;
            }
        }
        public FmodApiHelper() { }

        /// <summary>
        /// This runs on the finalizer thread and releases the FMOD system if it is still
        /// initialized.
        /// </summary>
        ~FmodApiHelper()
        {
            if (ReferenceEquals(_instance, this) && _initialized)
            {
                Uninitialize();
            }
        }

        public static void Initialize()
        {
            // Initialize must not be called while already initialized. This check runs outside the
            // lock.
            Assert.That(!Instance._initialized);
            lock (_lock)
            {
                try
                {
                    var instance = Instance;

                    // Debug logging is set up before System_Create so that messages from creating
                    // the system also reach the callback.
                    InitializeDebugging();

                    // Gets the functioning System object
                    var result = FMOD.Factory.System_Create(out instance._coreSystem);
                    AssertFmodErrors("System_Create", result);

                    // The error callback needs the system object, and it is set before init so
                    // that init failures are reported through it.
                    InitializeApiErrorDebugging();

                    // Initialize the core FMOD system
                    result = instance._coreSystem.init(MaxChannelCapacity, INITFLAGS.NORMAL, IntPtr.Zero);
                    AssertFmodErrors($"_coreSystem.init", result);

                    // Get the master channel we will use for playback
                    result = instance._coreSystem.getMasterChannelGroup(out instance._masterChannelGroup);
                    AssertFmodErrors("getMasterChannelGroup", result);

                    result = instance._coreSystem.getOutput(out FMOD.OUTPUTTYPE output);
                    AssertFmodErrors("getOutput", result);

                    // The flag is set only after every step has succeeded. On any exception the
                    // error is logged and swallowed, and the helper stays uninitialized.
                    Instance._initialized = true;
                }
                catch (Exception e)
                {
                    Log.Error($"FMOD failed to initialize.\nError: {e}");
                }
            }
        }

        public static void Uninitialize()
        {
            lock (_lock)
            {
                if (_instance == null || !_instance._initialized)
                {
                    return; // nothing to do, nothing initialized
                }
                
                var instance = _instance;
                // The flag is cleared first, so a repeated or re-entrant call returns early.
                instance._initialized = false;

                // Release all objects (decrements Unity's internal reference count)
                var fmodResult = instance._coreSystem.setCallback(null, 0);
                AssertFmodErrors("setCallback.NULL", fmodResult);

                fmodResult = instance._coreSystem.release();
                AssertFmodErrors($"_coreSystem.release", fmodResult);

                // Set our static reference to null,  preventing Unity reference counting from deallocating
                instance._coreSystem.clearHandle();
                instance._masterChannelGroup.clearHandle();

                // The next access to Instance creates a fresh helper.
                _instance = null;

                // Every sound, DSP and channel key must already be disposed or removed. These
                // checks run after the system is released, so a failure throws without undoing the
                // release.
                Assert.That(instance._sounds.Count == 0);
                Assert.That(instance._dsps.Count == 0);
                Assert.That(instance._channels.Count == 0);
                
                instance._driversCache.Clear();
            }
        }

        public static bool IsInitialized()
        {
            return Instance._initialized;
        }

        public static void Update()
        {
            // FMOD expects this to be called regularly, typically once per frame. Any error
            // throws.
            var result = Instance._coreSystem.update();
            AssertFmodErrors("update", result);
        }

        public static DriverInfoResult GetRecordDriverInfo(int deviceIndex)
        {
            var driverInfo = new DriverInfoResult();
            Instance._coreSystem.getRecordDriverInfo(deviceIndex, out driverInfo.MicName, MaxDeviceNameStringCapacity, out driverInfo.DeviceGuid, out driverInfo.SystemRate, out driverInfo.SpeakerMode, out driverInfo.NumberOfChannels, out driverInfo.DriverState);
            return driverInfo;
        }

        public static void UpdateDeviceDriversCache()
        {
            Instance.LoadFmodDrivers();
        }

        /// <summary>
        /// Names come from the cache, which is empty until UpdateDeviceDriversCache runs. An array
        /// position is not a driver index, so use DeviceDriverNameToIndex to map a name to one.
        /// </summary>
        public static string[] GetAllDeviceNames()
        {
            return Instance._driversCache.Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// A null, empty or unknown name maps to driver 0. With duplicate names, the first cached
        /// entry wins.
        /// </summary>
        public static int DeviceDriverNameToIndex(string name)
        {
            if(String.IsNullOrEmpty(name)) {
                return 0;
            }
            var driverInfo = Instance._driversCache.Where(x => x.Name == name).FirstOrDefault();
            if(driverInfo == null) {
                return 0;
            }
            return driverInfo.Index;
        }

        /// <summary>
        /// Only one rate per device is known, so Min and Max are both the system rate. The index
        /// must be in the cache.
        /// </summary>
        public static DeviceCapsResult GetDeviceCaps(int index)
        {
            var existingCapInfo = Instance._driversCache.FirstOrDefault(x => x.Index == index);
            // This Exception doesn't always occur for unplugged devices,
            // but sometimes FMOD might miss it.
            // if that does happen, this shouldn't break much unless the user
            // is doing something kind of weird
            Assert.IsNotNull(existingCapInfo, $"GetDeviceCaps index '{index}' not in drivers cache");
            var systemRate = existingCapInfo.Result.SystemRate;
            return new DeviceCapsResult()
            {
                Min = systemRate,
                Max = systemRate,
            };
        }

        /// <summary>
        /// Buffer length is 200 ms of samples, rounded up to a multiple of 1024 and multiplied by
        /// the 4 bytes of a PCMFLOAT sample. For example, 1 channel at 48000 Hz gives 9600 samples,
        /// which rounds up to 10 blocks of 1024. That is 10240 samples, or 40960 bytes. The sound
        /// loops, so recording wraps around this buffer.
        /// </summary>
        public static Guid CreateSound(int sampleRate, int numChannels)
        {
            // tuning the conversion times this 
            var length = (uint)(Mathf.CeilToInt(((numChannels * sampleRate) * 0.20f) / 1024f) * 1024 * 4);

            // Sound configuration info. Handles recording to memory
            var exinfo = new FMOD.CREATESOUNDEXINFO()
            {
                cbsize = Marshal.SizeOf(typeof(FMOD.CREATESOUNDEXINFO)),
                numchannels = 1, // mono for now will need to refactor this if we need multi-channel
                format = FMOD.SOUND_FORMAT.PCMFLOAT,
                defaultfrequency = sampleRate,
                length = length,
                channelorder = FMOD.CHANNELORDER.ALLMONO
            };

            // Create a sound ready to record to
            FMOD.MODE soundmode = FMOD.MODE.OPENUSER | FMOD.MODE.LOOP_NORMAL;
            FMOD.Sound sound;
            var result = Instance._coreSystem.createSound(exinfo.userdata, soundmode, ref exinfo, out sound);
            AssertFmodErrors("createSound", result);

            // Strategy for cleaning this isn't solved here as it requires a response from the OuijaMicrophone
            var key = Guid.NewGuid();
            Instance._sounds.Add(key, sound);
            return key;
        }

        /// <summary>
        /// The DSP is registered under a new key and inserted at position 0 of the master group's
        /// DSP chain.
        /// </summary>
        public static Guid CreateDSPInGlobalChannel()
        {
            var desc = new FMOD.DSP_DESCRIPTION
            {
                numinputbuffers = 1,
                numoutputbuffers = 1,
                read = _captureDspReadCallback, // static function called back from FMOD unsafe external callback
                userdata = IntPtr.Zero // unused for now
            };

            FMOD.DSP dsp;
            var result = Instance._coreSystem.createDSP(ref desc, out dsp);
            AssertFmodErrors("createDSP", result);
            // Add DSP to master
            var key = Guid.NewGuid();
            Instance._dsps.Add(key, dsp);
            AddDspToGlobalChannelGroup(key);

            return key;
        }

        public static void AddDspToGlobalChannelGroup(Guid key)
        {
            Assert.That(Instance._dsps.TryGetValue(key, out var dsp));
            var result = Instance._masterChannelGroup.addDSP(0, dsp);
            AssertFmodErrors("addDSP", result);
        }

        /// <summary>
        /// ERR_RECORD comes back as false with a warning. Any other failure throws.
        /// </summary>
        public static bool RecordStart(int id, Guid soundKey)
        {
            Assert.That(Instance._sounds.TryGetValue(soundKey, out var sound));
            var result = Instance._coreSystem.recordStart(id, sound, loop: true);
            // This error can happen when a user changes a device setting
            if (result == FMOD.RESULT.ERR_RECORD)
            {
                Log.Warn($"FmodApiHelper - RecordStart - unable to start recording.");
                return false;
            }
            // but other errors should still trigger an assertion that they have occurred.
            AssertFmodErrors("recordStart", result);
            return true;
        }

        public static void RecordStop(int id)
        {
            var result = Instance._coreSystem.recordStop(id);
            AssertFmodErrors("recordStop", result);
        }

        public static bool RecordingStatus(int id)
        {
            var result = Instance._coreSystem.isRecording(id, out var recording);
            AssertFmodErrors("isRecording", result);
            return recording;
        }

        /// <summary>
        /// The channel always starts paused. Callers unpause it with SetChannelPaused and drop the
        /// key with RemoveChannelRef. The id is a record driver index, and getRecordPosition throws
        /// if it is not valid.
        /// </summary>
        public static Guid PlaySound(int id, Guid key)
        {
            Assert.That(Instance._sounds.TryGetValue(key, out var sound));
            // playSound can never default to starting playing
            // as it can cause choppy audio when calling sound in an Update()
            // if we aren't doing so by thread then we should play this sound later on
            // manually by calling channel.setPaused(false);
            var result = Instance._coreSystem.playSound(sound, Instance._masterChannelGroup, paused: true, out var channel);
            AssertFmodErrors("playSound", result);
            result = Instance._coreSystem.getRecordPosition(id, out var playbackPos);
            AssertFmodErrors("getRecordPosition", result);

            // Strategy for cleaning this isn't solved here as it requires a response from the OuijaMicrophone
            var channelKey = Guid.NewGuid();
            Instance._channels.Add(channelKey, channel);
            return channelKey;
        }

        public static void SetChannelPaused(int id, Guid channelKey, bool paused)
        {
            Assert.That(Instance._channels.TryGetValue(channelKey, out var channel));
            var result = channel.setPaused(paused);
            AssertFmodErrors("channel.setPaused", result);
            result = Instance._coreSystem.getRecordPosition(id, out var playbackPos);
            AssertFmodErrors("getRecordPosition", result);
        }

        /// <summary>
        /// Only the tracked reference is dropped; the FMOD channel itself is not stopped. The key
        /// must exist.
        /// </summary>
        public static void RemoveChannelRef(Guid channelKey)
        {
            Assert.That(Instance._channels.Remove(channelKey));
        }

        public static void RegisterDspCallback(DSP_READ_CALLBACK callback)
        {
            Instance.OnDspCallback += callback;
        }

        /// <summary>
        /// The callback must currently be registered, or the assertion throws.
        /// </summary>
        public static void UnregisterDspCallback(DSP_READ_CALLBACK callback)
        {
            // Doing this because FMOD Will leak Memory of the Callbacks here.
            // also the scope of where this is called and how needs to be considered.
            Assert.That(Instance.OnDspCallback.GetInvocationList().ContainsItem(callback));
            Instance.OnDspCallback -= callback;
        }

        /// <summary>
        /// The key is removed before the FMOD calls, so if removeDSP or release throws, the key is
        /// already gone. The DSP is detached from the master group before it is released.
        /// </summary>
        public static void DisposeDSP(Guid key)
        {
            Assert.That(Instance._dsps.TryGetValue(key, out var dsp) && Instance._dsps.Remove(key));
            var result = Instance._masterChannelGroup.removeDSP(dsp);
            AssertFmodErrors("removeDSP", result);
            result = dsp.release();
            AssertFmodErrors("dsp.release", result);

        }

        public static void DisposeSound(Guid key)
        {
            // As with DSPs, the key is gone before release runs.
            Assert.That(Instance._sounds.TryGetValue(key, out var sound) && Instance._sounds.Remove(key));
            var result = sound.release();
            AssertFmodErrors("sound.release", result);
        }
        
        private static void InitializeDebugging()
        {
            // Init debugging when on Windows in Editor or on Standalone Windows Platform
            if (UnityPlatformHelper.IsEditor || UnityPlatformHelper.CurrentBuild == UnityPlatformHelper.Build.Windows)
            {
                FMOD.DEBUG_CALLBACK debugLog = _debugCallback;
                FMOD.RESULT result = FMOD.Debug.Initialize(FMOD.DEBUG_FLAGS.LOG, FMOD.DEBUG_MODE.CALLBACK, debugLog);
                AssertFmodErrors("Debug.Initialize", result);
            }
        }

        private static void InitializeApiErrorDebugging()
        {
            // Init debugging when on Windows in Editor or on Standalone Windows Platform
            if (UnityPlatformHelper.IsEditor || UnityPlatformHelper.CurrentBuild == UnityPlatformHelper.Build.Windows)
            {
                FMOD.SYSTEM_CALLBACK apiErrorCallback = _errorCallback;
                FMOD.RESULT result = Instance._coreSystem.setCallback(apiErrorCallback, SYSTEM_CALLBACK_TYPE.ERROR);
                AssertFmodErrors($"_coreSystem.setCallback", result);
            }
        }

        [MonoPInvokeCallback(typeof(FMOD.DEBUG_CALLBACK))]
        static FMOD.RESULT DEBUG_CALLBACK(FMOD.DEBUG_FLAGS flags, IntPtr filePtr, int line, IntPtr funcPtr, IntPtr messagePtr)
        {
            return FMOD.RESULT.OK;
        }

        [MonoPInvokeCallback(typeof(FMOD.SYSTEM_CALLBACK))]
        static FMOD.RESULT ERROR_CALLBACK(IntPtr system, FMOD.SYSTEM_CALLBACK_TYPE type, IntPtr commanddata1, IntPtr commanddata2, IntPtr userdata)
        {
            var message = (ERRORCALLBACK_INFO)Marshal.PtrToStructure(commanddata1, typeof(ERRORCALLBACK_INFO));

            if(message.instancetype == ERRORCALLBACK_INSTANCETYPE.CHANNEL || message.instancetype == ERRORCALLBACK_INSTANCETYPE.CHANNELCONTROL)
            {
                return FMOD.RESULT.OK;
            }

            return FMOD.RESULT.OK;
        }

        /// <summary>
        /// FMOD calls this from its mixer thread, not the Unity main thread, so every listener runs
        /// there too. It has to stay static and carry MonoPInvokeCallback so that AOT builds can
        /// call it from native code.
        /// </summary>
        [MonoPInvokeCallback(typeof(FMOD.DSP_READ_CALLBACK))]
        static FMOD.RESULT CaptureDspReadCallback(ref FMOD.DSP_STATE dsp_state, IntPtr inbuffer, IntPtr outbuffer, uint length, int inchannels, ref int outchannels)
        {
            var callback = Instance.OnDspCallback;
            if (callback != null)
            {
                // With several listeners, every one runs but only the last one's result is
                // returned. With no listeners the method returns OK and leaves the buffers alone.
                var result = callback(ref dsp_state, inbuffer, outbuffer, length, inchannels, ref outchannels);
                AssertFmodErrors("OnDspCallback", result);
                return result;
            }
            return FMOD.RESULT.OK;
        }

        /// <summary>
        /// When FMODDEBUG is not defined, calls to this method are removed, including evaluation of
        /// their arguments.
        /// </summary>
        [Conditional("FMODDEBUG")]
        private static void FmodDebugLog(string log, LogLevel level = LogLevel.Debug)
        {
            LogUtil.WriteLogOnUnityThread("Galmelia.Fmod", log, level);
        }

        /// <summary>
        /// Any result other than OK becomes an exception. Only Initialize catches it, so every
        /// other method throws to its caller.
        /// </summary>
        private static void AssertFmodErrors(string functionName, FMOD.RESULT result)
        {
            if (result != FMOD.RESULT.OK)
            {
                throw Assert.CreateException($"Fmod function '{functionName}' failed with error: '{FMOD.Error.String(result)}'");
            }
        }

        /// <summary>
        /// Only connected drivers are kept, and any whose name contains "[loopback]" is skipped.
        /// Index keeps FMOD's driver index, so positions in the cache and driver indexes can
        /// differ.
        /// </summary>
        private void LoadFmodDrivers()
        {
            _driversCache.Clear();
            var result = _coreSystem.getRecordNumDrivers(out var numDrivers, out var numConnectedDrivers);
            AssertFmodErrors(nameof(_coreSystem.getRecordNumDrivers), result);
            for (var i = 0; i < numDrivers; i++)
            {
                var info = GetRecordDriverInfo(i);
                if (info.DriverState.HasFlag(DRIVER_STATE.CONNECTED))
                {
                    if (String.IsNullOrEmpty(info.MicName))
                    {
                        info.MicName = "Default"; // Mic defaults showing as an empty string for the display name
                    }
                    if (!info.MicName.Contains("[loopback]"))
                    {
                        var driverInfo = new DriverInfo()
                        {
                            Index = i,
                            Name = info.MicName,
                            Result = info
                        };
                        _driversCache.Add(driverInfo);
                    }
                }
            }
        }
    }
}
