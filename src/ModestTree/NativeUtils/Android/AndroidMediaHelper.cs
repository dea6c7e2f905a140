/*
 * Saves image bytes to the Android gallery through a Java plugin reached over Unity's JNI bridge.
 * The bytes first go to a temporary file under the persistent data folder. The plugin's static
 * SaveMedia then receives the current activity, a callback proxy, the media type and that path,
 * and the proxy is polled once per frame until the plugin reports back. The temporary file is then
 * deleted, and the plugin's success flag becomes the task result.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.NativeUtils.Android
{
    public class AndroidMediaHelper : INativeMediaHelper
    {
        private enum MediaType
        {
            Image,
            Video,
            Audio
        }

        /// <summary>
        /// Implements the Java callback interface named in its constructor. The plugin calls
        /// OnComplete, and SaveToGallery reads these public fields once Completed is true.
        /// </summary>
        public class CompletedCallback : AndroidJavaProxy
        {
            public bool Completed;
            public bool Successful;
            public string Message;

            public CompletedCallback(string javaInterface) : base(javaInterface)
            {
            }

            public void OnComplete(bool successful, string message)
            {
                Completed = true;
                Successful = successful;
                Message = message;
            }
        }

        private const string _nativeMediaClass = "com.modesttree.nativemedia.NativeMedia";
        private const string _nativeMediaCallbackClass = "com.modesttree.nativemedia.CompletedCallback";
        private AndroidJavaObject _unityActivity;
        private AndroidJavaClass _nativeMedia;

        private bool _processing;

        public AndroidMediaHelper()
        {
            // The using block disposes only the UnityPlayer class wrapper; the activity object it
            // returned is kept for every later SaveMedia call.
            using (var UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
            {
                _unityActivity = UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
            }
            _nativeMedia = new AndroidJavaClass(_nativeMediaClass);
        }

        public Task<bool> SaveImageToGallery(byte[] mediaBytes, string album, string filename)
        {
            return SaveToGallery(mediaBytes, album, filename, MediaType.Image);
        }
        
        private async Task<bool> SaveToGallery(byte[] mediaBytes, string album, string filename, MediaType mediaType)
        {
            var gallerySavePath = GetTemporarySavePath(filename);
            File.WriteAllBytes(gallerySavePath, mediaBytes);
            
            var callback = new CompletedCallback(_nativeMediaCallbackClass);
            // The enum is passed as its int value, so Image is 0, Video 1 and Audio 2; the public
            // method only ever passes Image.
            _nativeMedia.CallStatic("SaveMedia", _unityActivity, callback, (int)mediaType, gallerySavePath, album);
            // The task stays pending until the plugin calls OnComplete, and yielding one frame per
            // check keeps the main thread running meanwhile.
            while (!callback.Completed)
            {
                await Awaiters.NextFrame;
            }
            File.Delete(gallerySavePath);
            if (callback.Successful)
            {
                Log.Info("'{0}' saved to gallery successfully.", filename);
            }
            else
            {
                Log.Info("'{0}' failed to save to gallery. Reason: {1}", filename, callback.Message);
            }
            return callback.Successful;
        }

        private void FinishedCallBack(string error)
        {
            _processing = false;
        }

        private string GetTemporarySavePath(string filename)
        {
            var saveFolder = System.IO.Path.Combine(Application.persistentDataPath, "Gallery");
            Directory.CreateDirectory(saveFolder);
            return System.IO.Path.Combine(saveFolder, filename);
        }
    }
}
