// Stand-in of the FMOD audio engine's C# API (namespace FMOD): the enums, structs and callback
// types that the code uses, with the values it reads and writes.
using System;
using System.Runtime.InteropServices;

namespace FMOD
{
    /// <summary>
    /// Holds only a few of FMOD's result codes, numbered from zero, so every code but OK has a
    /// different number than in FMOD, which lists many more codes between them.
    /// </summary>
    public enum RESULT
    {
        OK,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_PLUGIN,
        ERR_RECORD,
        ERR_RECORD_DISCONNECTED,
        ERR_UNINITIALIZED,
    }

    [Flags]
    public enum INITFLAGS : uint
    {
        NORMAL = 0x00000000,
    }

    public enum OUTPUTTYPE
    {
        AUTODETECT,
        UNKNOWN,
        NOSOUND,
    }

    public enum SPEAKERMODE
    {
        DEFAULT,
        RAW,
        MONO,
        STEREO,
    }

    [Flags]
    public enum DRIVER_STATE : uint
    {
        CONNECTED = 0x00000001,
        DEFAULT = 0x00000002,
    }

    public enum SOUND_FORMAT
    {
        NONE,
        PCM8,
        PCM16,
        PCM24,
        PCM32,
        PCMFLOAT,
    }

    public enum CHANNELORDER
    {
        DEFAULT,
        WAVEFORMAT,
        PROTOOLS,
        ALLMONO,
        ALLSTEREO,
        ALSA,
    }

    [Flags]
    public enum MODE : uint
    {
        DEFAULT = 0x00000000,
        LOOP_OFF = 0x00000001,
        LOOP_NORMAL = 0x00000002,
        /// <summary>
        /// OPENUSER is given bit 0x8 here, which FMOD uses for another mode, so this flag's number
        /// differs from FMOD's.
        /// </summary>
        OPENUSER = 0x00000008,
    }

    [Flags]
    public enum DEBUG_FLAGS : uint
    {
        NONE = 0x00000000,
        ERROR = 0x00000001,
        WARNING = 0x00000002,
        LOG = 0x00000004,
    }

    public enum DEBUG_MODE
    {
        TTY,
        FILE,
        CALLBACK,
    }

    [Flags]
    public enum SYSTEM_CALLBACK_TYPE : uint
    {
        ERROR = 0x00000080,
    }

    public enum ERRORCALLBACK_INSTANCETYPE
    {
        NONE,
        SYSTEM,
        CHANNEL,
        CHANNELGROUP,
        CHANNELCONTROL,
        SOUND,
        SOUNDGROUP,
        DSP,
    }

    public delegate RESULT DEBUG_CALLBACK(DEBUG_FLAGS flags, IntPtr file, int line, IntPtr func, IntPtr message);
    public delegate RESULT SYSTEM_CALLBACK(IntPtr system, SYSTEM_CALLBACK_TYPE type, IntPtr commanddata1, IntPtr commanddata2, IntPtr userdata);
    public delegate RESULT DSP_READ_CALLBACK(ref DSP_STATE dsp_state, IntPtr inbuffer, IntPtr outbuffer, uint length, int inchannels, ref int outchannels);
    public delegate RESULT DSP_GETUSERDATA_FUNC(ref DSP_STATE dsp_state, out IntPtr userdata);

    /// <summary>
    /// Sequential like FMOD's struct but with only a few of its fields, so its size and field
    /// offsets differ from the real CREATESOUNDEXINFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CREATESOUNDEXINFO
    {
        public int cbsize;
        public uint length;
        public int numchannels;
        public int defaultfrequency;
        public SOUND_FORMAT format;
        public IntPtr userdata;
        public CHANNELORDER channelorder;
    }

    public struct DSP_DESCRIPTION
    {
        public int numinputbuffers;
        public int numoutputbuffers;
        public DSP_READ_CALLBACK read;
        public IntPtr userdata;
    }

    /// <summary>
    /// FMOD's DSP_STATE has further fields between plugindata and functions, so functions sits at a
    /// different offset here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DSP_STATE
    {
        public IntPtr instance;
        public IntPtr plugindata;
        public IntPtr functions;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DSP_STATE_FUNCTIONS
    {
        public DSP_GETUSERDATA_FUNC getuserdata;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ERRORCALLBACK_INFO
    {
        public RESULT result;
        public ERRORCALLBACK_INSTANCETYPE instancetype;
        public IntPtr instance;
        public IntPtr functionname;
        public IntPtr functionparams;
    }

    /// <summary>
    /// A UTF-8 string that native code handed over as a pointer.
    /// </summary>
    public struct StringWrapper
    {
        readonly IntPtr _nativeUtf8Ptr;

        public StringWrapper(IntPtr ptr)
        {
            _nativeUtf8Ptr = ptr;
        }

        public static implicit operator string(StringWrapper wrapper)
        {
            return wrapper._nativeUtf8Ptr == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUTF8(wrapper._nativeUtf8Ptr);
        }
    }

    public static class Error
    {
        public static string String(RESULT errcode)
        {
            switch (errcode)
            {
                case RESULT.OK: return "No errors.";
                case RESULT.ERR_INVALID_HANDLE: return "An invalid object handle was used.";
                case RESULT.ERR_INVALID_PARAM: return "An invalid parameter was passed to this function.";
                case RESULT.ERR_PLUGIN: return "An unspecified error has been returned from a plugin.";
                case RESULT.ERR_RECORD: return "An error occurred trying to initialize the recording device.";
                case RESULT.ERR_RECORD_DISCONNECTED: return "The specified recording driver has been disconnected.";
                case RESULT.ERR_UNINITIALIZED: return "This command failed because System::init was not called.";
                default: return "Unknown error.";
            }
        }
    }

    public static class Debug
    {
        static DEBUG_CALLBACK _callback;

        /// <summary>
        /// Keeps the callback; this stand-in has no native messages to send to it.
        /// </summary>
        public static RESULT Initialize(DEBUG_FLAGS flags, DEBUG_MODE mode = DEBUG_MODE.TTY, DEBUG_CALLBACK callback = null, string filename = null)
        {
            _callback = callback;
            return RESULT.OK;
        }
    }
}
