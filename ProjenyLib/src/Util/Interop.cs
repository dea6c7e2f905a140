/*
 * Wraps the Windows Shell function AssocQueryString to look up what is registered for a file
 * extension, such as the executable that opens ".txt". The public overload calls the native
 * function twice. The first call passes no buffer and learns the required length. The second call
 * fills a buffer of that size. The two enums carry the numeric flag and string-kind values that
 * the native function expects.
 */
#nullable enable

using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ProjenyLib.Util
{
    internal static class Interop
    {
        /// <summary>
        /// CharSet.Auto binds to the Unicode entry point, and pcchOut counts characters, not bytes.
        /// </summary>
        [DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string? pszExtra, [Out] StringBuilder? pszOut, ref uint pcchOut);

        public static string AssocQueryString(AssocStr association, string extension)
        {
            uint length = 0;
            uint ret = AssocQueryString(AssocF.None, association, extension, null, null, ref length);
            // With a null buffer the function reports S_FALSE (1) and writes the needed length
            // into length; any other code here means the lookup failed.
            if (ret != 1)
            {
                throw new InvalidOperationException("Could not determine associated string, unable to get the required buffer length. Error code: " + ret);
            }

            var sb = new StringBuilder((int)length);
            ret = AssocQueryString(AssocF.None, association, extension, null, sb, ref length);
            // 0 is S_OK, and any other HRESULT throws with its value in the message.
            if (ret != 0)
            {
                throw new InvalidOperationException("Could not determine associated string. Error code: " + ret);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Values are bit flags and can be combined; Init_ByExeName and Open_ByExeName share 0x2.
        /// Only None is passed above.
        /// </summary>
        [Flags]
        public enum AssocF : uint
        {
            None = 0,
            Init_NoRemapCLSID = 0x1,
            Init_ByExeName = 0x2,
            Open_ByExeName = 0x2,
            Init_DefaultToStar = 0x4,
            Init_DefaultToFolder = 0x8,
            NoUserSettings = 0x10,
            NoTruncate = 0x20,
            Verify = 0x40,
            RemapRunDll = 0x80,
            NoFixUps = 0x100,
            IgnoreBaseClass = 0x200,
            Init_IgnoreUnknown = 0x400,
            Init_FixedProgId = 0x800,
            IsProtocol = 0x1000,
            InitForFile = 0x2000,
        }

        /// <summary>
        /// Command is 1 and each later member counts up by one (Executable = 2, and so on), so
        /// their order must match the native numbering.
        /// </summary>
        public enum AssocStr
        {
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic,
            InfoTip,
            QuickTip,
            TileInfo,
            ContentType,
            DefaultIcon,
            ShellExtension,
            DropTarget,
            DelegateExecute,
            SupportedUriProtocols,
            ProgID,
            AppID,
            AppPublisher,
            AppIconReference,
            Max
        }
    }
}
