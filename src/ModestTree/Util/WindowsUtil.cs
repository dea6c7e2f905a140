using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Assertions;

namespace ModestTree.Util
{
    public static class WindowsUtil
    {
#if UNITY_STANDALONE_WIN
        [DllImport("user32.dll")]
        static extern bool SetWindowText(System.IntPtr hwnd, string lpString);
        // Win 32 API calls
        [DllImport("user32.dll")]
        static extern System.IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern System.IntPtr GetActiveWindow();
#endif

        public static void ChangeWindowTitle(string title)
        {
#if UNITY_STANDALONE_WIN
            SetWindowText(GetActiveWindow(), title);
#endif
        }

        /// <summary>
        /// A value of the Windows registry, e.g. ("HKLM", @"SOFTWARE\Vendor\Product", "Name"); null
        /// when the key or value is missing or the system has no registry.
        /// </summary>
        public static object GetRegistryValue(string hive, string keyPath, string valueName)
        {
            if (!System.OperatingSystem.IsWindows())
            {
                return null;
            }

            var root = hive == "HKLM" ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;

            using (var key = root.OpenSubKey(keyPath))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// Starts the program image at the path with the given switches, e.g. an installer with
        /// "/Update /SS".
        /// </summary>
        public static void OpenImageWithArgs(string path, params WindowsArgument[] arguments)
        {
            var switches = string.Join(" ", System.Array.ConvertAll(arguments, argument => argument.ToString()));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, switches) { UseShellExecute = true });
        }

        /// <summary>
        /// One switch of a started program, written "/Name".
        /// </summary>
        public class WindowsArgument
        {
            public WindowsArgument(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public override string ToString()
            {
                return "/" + Name;
            }
        }
    }

}
