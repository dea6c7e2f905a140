using System;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Backs the file dialog's new, save and open flows.
    /// </summary>
    public interface IFileDialogImpl
    {
        // Called before creating a new file
        bool CheckIsChanged();

        // Exclude the '.' from the extension name
        // NOTE: COMPLETE FILE LIST SHOULD BE LOWERCASE
        // and when it is checked, the extension will be lowercased first
        // so that it does not matter whether the file dialog impl uses 'mtr' or 'MTR'
        // For some reason, FolderBrowserDialog ignores non-lowercased allowed
        // file extensions
        System.Collections.Generic.List<string> AllowedOpenExtensions { get; }
        /// <summary>
        /// Null while no main file is set, such as before the first save.
        /// </summary>
        Guid? MainFileId { get; }
        string MainFileExtension { get; }

        // These can also return a completed Task instead of an incomplete one
        System.Threading.Tasks.Task NewAsync();
        System.Threading.Tasks.Task SaveAsync();
        System.Threading.Tasks.Task SaveAsAsync(string projectPath);
        System.Threading.Tasks.Task OpenAsync(string fileKey);

        /// <summary>
        /// The result is assumed to be a path or key, or null on cancel; check it before using it.
        /// </summary>
        System.Threading.Tasks.Task<string> SelectOpenAsync();
        System.Threading.Tasks.Task<string> SelectSaveAsync();
    }
}
