/*
 * Writes image bytes into an album subfolder of the user's Pictures folder, creating missing
 * folders and returning false instead of throwing on failure.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.NativeUtils.Pc
{
    public class PcMediaHelper : INativeMediaHelper
    {
        private string _imageFolder;

        public PcMediaHelper()
        {
	        _imageFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);
        }

        public async Task<bool> SaveImageToGallery(byte[] mediaBytes, string album, string filename)
        {
            try
            {
                if (!Directory.Exists(_imageFolder))
                {
                    Directory.CreateDirectory(_imageFolder);
                }
                var albumDir = Path.Combine(_imageFolder, album);
                if (!Directory.Exists(albumDir))
                {
                    Directory.CreateDirectory(albumDir);
                }
                var imagePath = Path.Combine(albumDir, filename);
                // FileMode.Create replaces an existing file of the same name.
                using (var fs = new FileStream(imagePath, FileMode.Create))
                {
                    await fs.WriteAsync(mediaBytes, 0, mediaBytes.Length);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged; any failure, including a null album or
                // filename, yields false.
                Log.Error(ex.Message);
            }
            return false;
        }
    }
}
