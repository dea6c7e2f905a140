/*
 * Declares asynchronous native dialogs for picking files, folders and gallery images, for loading
 * an image into a texture, and for saving. Pickers return paths, while saving a file yields a
 * handle exposing a path and an async close.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.NativeUtils
{
    public interface INativeFileBrowser
    {
        Task<string> OpenFile(string title, string defaultFolder = null);
        Task<string[]> OpenFiles(string title, string defaultFolder = null);
        Task<string> OpenFileWithExtension(string title, string[] extensions, string defaultFolder = null);
        Task<string[]> OpenFilesWithExtension(string title, string[] extensions, string defaultFolder = null);
        Task<string> OpenFolder(string title, string defaultFolder = null);
        Task<string[]> OpenFolders(string title, string defaultFolder = null);
        
        Task<string> OpenImageFromGallery(string title);
        Task<string[]> OpenImagesFromGallery(string title);
        Task<Texture2D> LoadImageFromPath(string path);
        
        Task<INativeFileHandle> SaveFile(string title, string defaultFileName, string extension);
        Task<bool> SaveImageToGallery(string filename, string albumName, byte[] contents);

        /// <summary>
        /// Lowercase extensions without dots, shaped as the extensions array the WithExtension
        /// pickers take.
        /// </summary>
        static readonly string[] ImageExtensions = new[] {"png", "jpg", "jpeg"};

        /// <summary>
        /// Tells callers whether the plural Open methods can return more than one entry.
        /// </summary>
        bool CanSelectMultipleFiles { get; }
    }
    
    public partial class MockFileBrowser : INativeFileBrowser
    {
    }
}
