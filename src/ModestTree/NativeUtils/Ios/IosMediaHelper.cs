/*
 * Writes image bytes to a file named filename inside an album subfolder of the app's persistent
 * data folder, and reports success as a bool instead of throwing.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.NativeUtils.Ios
{
    public class IosMediaHelper : INativeMediaHelper
    {
        private string _imageFolder;

        public IosMediaHelper()
        {
            _imageFolder = Application.persistentDataPath;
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
                // FileMode.Create truncates an existing file of the same name, so a repeated
                // filename replaces the earlier image.
                using (var fs = new FileStream(imagePath, FileMode.Create))
                {
                    await fs.WriteAsync(mediaBytes, 0, mediaBytes.Length);
                }
                // Returns true after a successful write.
                return true;
            }
            catch (System.Exception ex)
            {
                // Any failure, such as a null album or filename or an IO error, is logged and
                // turns into a false result.
                Log.Error(ex.Message);
            }
            return false;
        }
    }
}
