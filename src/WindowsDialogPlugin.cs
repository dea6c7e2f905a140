using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public class WindowsDialogPlugin
{ 
    /// <summary>
    /// Sequential layout with Unicode strings lets an array of these pass to the native filter list
    /// as pairs of wide-string pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileFilterSpec {
        public string PrettyName;
        public string ExtensionSpec;
    }
    
    [DllImport("WindowsDialogPlugin", EntryPoint = "ShowFileSelectDialog", CharSet = CharSet.Unicode)] 
    private static extern bool Internal_ShowFileSelectDialog(out IntPtr buffer, out int bufferSize, string title, string defaultFolder, FileFilterSpec[] filters, int filtersCount, bool multiselect);
    [DllImport("WindowsDialogPlugin", EntryPoint = "ShowFolderSelectDialog", CharSet = CharSet.Unicode)]
    private static extern bool Internal_ShowFolderSelectDialog(out IntPtr buffer, out int bufferSize, string title, string defaultFolder, bool multiselect);

    [DllImport("WindowsDialogPlugin", EntryPoint = "ShowFileSaveDialog", CharSet = CharSet.Unicode)]
    private static extern bool Internal_ShowFileSaveDialog(StringBuilder stringBuilder, int bufferSize, string title, string filename, string extension);
    
    /// <summary>
    /// Shows a native windows file save dialog
    /// </summary>
    /// <param name="title">Title to display in the dialog window title bar</param>
    /// <param name="defaultFilename">Default filename in the filename file text box</param>
    /// <param name="extension">File extension of the file to save</param>
    /// <returns>Path to a file chosen by the user, or null if the user cancels the file dialog</returns>
    public static string? ShowFileSaveDialog(string title, string defaultFilename, string extension) {
        // A leading dot is stripped, so ".png" and "png" reach the native dialog as the same
        // value.
        if (extension.StartsWith(".")) {
            extension = extension.Substring(1);
        }
        // The native call writes the chosen path into this buffer and is told its capacity, so
        // paths are limited to 4096 characters including the terminator.
        var stringBuilder = new StringBuilder(4096);
        if (!Internal_ShowFileSaveDialog(stringBuilder, stringBuilder.Capacity, title, defaultFilename, extension)) return null;
        return stringBuilder.ToString();
    }
    
    /// <summary>
    /// Shows a native windows file select dialog
    /// </summary>
    /// <param name="title">Title to display in the dialog window title bar</param>
    /// <param name="defaultFolder">Default folder that'll be selected when the dialog is shown</param>
    /// <param name="filters">Array of filters of file types that the user can select</param>
    /// <param name="multiselect">True if the user can select more than on path</param>
    /// <returns>Array of paths to the files that the user selected, or null if the user cancels the file dialog</returns>
    public static string[]? ShowFileOpenDialog(string title, string defaultFolder, FileFilterSpec[] filters, bool multiselect)
    {
        // A null filters array is passed with a count of zero rather than failing on Length.
        if (!Internal_ShowFileSelectDialog(out var buffer, out var bufferSize, title, defaultFolder, filters, filters?.Length ?? 0, multiselect)) return null;
        return GetNativeStringArray(buffer, bufferSize);
    }
    
    /// <summary>
    /// Shows a native windows file folder select dialog
    /// </summary>
    /// <param name="title">Title to display in the dialog window title bar</param>
    /// <param name="defaultFolder">Default folder that'll be selected when the dialog is shown</param>
    /// <param name="multiselect">True if the user can select more than on path</param>
    /// <returns>Array of paths to the folders that the user selected, or null if the user cancels the file dialog</returns>
    public static string[]? ShowFolderOpenDialog(string title, string defaultFolder, bool multiselect)
    {
        if (!Internal_ShowFolderSelectDialog(out var buffer, out var bufferSize, title, defaultFolder, multiselect)) return null;
        return GetNativeStringArray(buffer, bufferSize);
    }
    
    private static string[] GetNativeStringArray(IntPtr strings, int size) {
        var pointers = new IntPtr[size];
        var outputArray = new string[size];
        
        // The native side returns an array of size string pointers, each allocated with the COM
        // task allocator, so every one is copied out and then freed here.
        Marshal.Copy(strings, pointers, 0, size);
        
        for (int i = 0; i < size; i++) {
            outputArray[i] = Marshal.PtrToStringUni(pointers[i]);
            // Each native string is freed right after its managed copy is made; the managed string
            // does not depend on the native memory.
            Marshal.FreeCoTaskMem(pointers[i]);
        }

        // The outer pointer array is released only after every string it points to has been copied
        // and freed; freeing it first would leave the loop reading released memory.
        Marshal.FreeCoTaskMem(strings);
        
        return outputArray;
    }
}
