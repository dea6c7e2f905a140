/*
 * Every method returns a task that has already completed, so callers awaiting it continue without
 * delay. The extension-filtered and gallery openers forward to OpenFile and OpenFiles without
 * using the extension list, so those two methods decide what every opener returns.
 */
using System.IO;
using System.Threading.Tasks;
using ModestTree.NativeUtils.Pc;
using UnityEngine;

namespace ModestTree.NativeUtils
{
    /// <summary>
    /// File browser of the editor and the desktop, where no native picker is shown: every picker
    /// answers as a dismissed dialog (null, an empty array, or a handle without a path), while
    /// images are saved to and loaded from this machine's disk.
    /// </summary>
    public partial class MockFileBrowser
    {
        /// <summary>
        /// Gallery saves go through this helper, which is created with the browser and never
        /// replaced.
        /// </summary>
        readonly PcMediaHelper _mediaHelper = new PcMediaHelper();

        /// <summary>
        /// True, so callers may take the multi-file path; OpenFiles always yields an empty array
        /// here.
        /// </summary>
        public bool CanSelectMultipleFiles => true;

        public Task<string> OpenFile(string title, string defaultFolder = null)
        {
            return Task.FromResult<string>(null);
        }

        public Task<string[]> OpenFiles(string title, string defaultFolder = null)
        {
            return Task.FromResult(new string[0]);
        }

        public Task<string> OpenFileWithExtension(string title, string[] extensions, string defaultFolder = null)
        {
            return OpenFile(title, defaultFolder);
        }

        public Task<string[]> OpenFilesWithExtension(string title, string[] extensions, string defaultFolder = null)
        {
            return OpenFiles(title, defaultFolder);
        }

        public Task<string> OpenFolder(string title, string defaultFolder = null)
        {
            return Task.FromResult<string>(null);
        }

        public Task<string[]> OpenFolders(string title, string defaultFolder = null)
        {
            return Task.FromResult(new string[0]);
        }

        public Task<string> OpenImageFromGallery(string title)
        {
            return OpenFileWithExtension(title, INativeFileBrowser.ImageExtensions);
        }

        public Task<string[]> OpenImagesFromGallery(string title)
        {
            return OpenFilesWithExtension(title, INativeFileBrowser.ImageExtensions);
        }

        public Task<Texture2D> LoadImageFromPath(string path)
        {
            // The 2x2 size is only a starting size: LoadImage replaces the texture's size and
            // pixels with the decoded file. A missing file makes ReadAllBytes throw before any
            // task exists, so the exception reaches the caller directly rather than through the
            // task.
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(path));
            return Task.FromResult(texture);
        }

        public Task<INativeFileHandle> SaveFile(string title, string defaultFileName, string extension)
        {
            // The handle itself is never null; the null is passed to MockFileHandle as its path.
            return Task.FromResult<INativeFileHandle>(new MockFileHandle(null));
        }

        public Task<bool> SaveImageToGallery(string filename, string albumName, byte[] contents)
        {
            // The argument order differs from the helper's, which takes contents and album first
            // and the filename last.
            return _mediaHelper.SaveImageToGallery(contents, albumName, filename);
        }
    }
}
