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
    }

}
