/*
 * Asks the platform for microphone, camera, file read, file write and photo gallery access, and
 * shows a three-choice popup when access is refused. Each public method builds a message in the
 * shared builder, then passes a check delegate, a request delegate, a "don't ask" preference key
 * and a title to RequestPermission. RequestPermission loops until access is granted, the user opts
 * out or continues, or a stored opt-out skips the prompt. The message string is taken from the
 * builder before RequestPermission starts, so a later call that reuses the builder cannot change a
 * popup already being shown.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using ModestTree.DorriZa;
using ModestTree.NativeUtils;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class DevicePermissionManager
    {
        /// <summary>
        /// These are PlayerPrefs keys, one per permission. A stored true under one of them makes
        /// RequestPermission return without requesting or prompting for that permission.
        /// </summary>
        const string _dontAskMicrophoneKey = "dontAskMicrophone";
        const string _dontAskCameraKey = "dontAskCamera";
        const string _dontAskReadKey = "dontAskRead";
        const string _dontAskWriteKey = "dontAskWrite";
        const string _dontAskPhotos = "dontAskPhotos";

        const string _defaultMicrophoneMessage = "We were unable to access your microphone.";
        const string _defaultCameraMessage = "We were unable to access your camera.";
        const string _defaultReadMessage = "We were unable to get read access.";
        const string _defaultWriteMessage = "We were unable to get write access.";
        const string _defaultPhotosMessage = "We are unable to access Gallery.";

        ICommonPopupHandler _commonPopupHandler;
        NativePermissionsHandler _nativePermissionsHandler;

        /// <summary>
        /// Every Request method shares this builder and clears it first, so its content is only
        /// valid until the next call.
        /// </summary>
        readonly StringBuilder _messageBuilder = new StringBuilder();

        public DevicePermissionManager(ICommonPopupHandler commonPopupHandler, NativePermissionsHandler nativePermissionsHandler)
        {
            _commonPopupHandler = commonPopupHandler;
            _nativePermissionsHandler = nativePermissionsHandler;
        }

        public async Task<bool> RequestMicrophone(string reason = null)
        {
            // Example: RequestMicrophone("Needed for voice chat") yields the default sentence with
            // the reason on a second line. With a null or empty reason, only the default sentence
            // is shown.
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultMicrophoneMessage);
            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine().Append(reason);
            }
            return await RequestPermission(
                () => _nativePermissionsHandler.IsMicrophoneAuthorized(),
                async () => await _nativePermissionsHandler.RequestMicrophone(),
                _dontAskMicrophoneKey,
                "Microphone Use Blocked",
                _messageBuilder.ToString());
        }

        public async Task<bool> RequestCamera(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultCameraMessage);
            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.Append(Environment.NewLine);
                _messageBuilder.Append(reason);
            }

            return await RequestPermission(
                () => _nativePermissionsHandler.IsCameraAuthorized(),
                async () => await _nativePermissionsHandler.RequestCamera(),
                _dontAskCameraKey,
                "Camera Use Blocked",
                _messageBuilder.ToString());
        }

        public async Task<bool> RequestRead(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultReadMessage);
            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine().Append(reason);
            }
            return await RequestPermission(
                () => _nativePermissionsHandler.IsReadAuthorized(),
                async () => await _nativePermissionsHandler.RequestRead(),
                _dontAskReadKey,
                "File System Read Access Blocked",
                _messageBuilder.ToString());
        }

        public async Task<bool> RequestWrite(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultWriteMessage);
            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine().Append(reason);
            }
            return await RequestPermission(
                () => _nativePermissionsHandler.IsWriteAuthorized(),
                async () => await _nativePermissionsHandler.RequestWrite(),
                _dontAskWriteKey,
                "File System Write Access Blocked",
                _messageBuilder.ToString());
        }

        public async Task<bool> RequestPhotosApp(string message = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultPhotosMessage);
            if (!string.IsNullOrEmpty(message))
            {
                _messageBuilder.AppendLine().Append(message);
            }
            return await RequestPermission(
                () => _nativePermissionsHandler.IsGalleryAuthorized(),
                async () => await _nativePermissionsHandler.RequestGallery(),
                _dontAskPhotos,
                "Photos app access not allowed",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Returns true only when the check or the request reports access. Each pass checks first,
        /// so a permission granted while the user was in Settings is picked up without another
        /// native request.
        /// </summary>
        async Task<bool> RequestPermission(Func<bool> checkPermission, Func<Task<bool>> acquirePermission, string permissionKey, string title, string message)
        {
            bool permissionAuthorized;
            while (true)
            {
                // A null check delegate means the permission cannot be tested, so it counts as
                // denied.
                if (checkPermission == null)
                {
                    return false;
                }

                permissionAuthorized = checkPermission();

                // Granted access returns true. Otherwise, a stored opt-out (key present and set to
                // true) returns false without requesting or prompting. A stored false still leads
                // to the request and the popup.
                if (permissionAuthorized || (PlayerPrefs.HasKey(permissionKey) && PlayerPrefsSerializer.Get<bool>(permissionKey)))
                {
                    return permissionAuthorized;
                }

                if (acquirePermission != null)
                {
                    // The native request runs on every pass, including after the user returns from
                    // Settings.
                    permissionAuthorized = await acquirePermission();
                    if (permissionAuthorized) return permissionAuthorized;
                }

                if (!permissionAuthorized)
                {
                    // Choice indices follow the array order: 0 is Settings, 1 is Don't Ask and 2
                    // is Continue.
                    var response = await _commonPopupHandler.GetChoiceAsync(title, message, new[]
                    {
                        "Settings",
                        "Don't Ask",
                        "Continue"
                    });

                    switch (response)
                    {
                        // Choosing Settings does not end the call. The loop checks and requests
                        // again, and shows the popup again if access is still missing.
                        case 0:
                            await _nativePermissionsHandler.OpenSettings();
                            break;
                        case 1:
                            // Stores the opt-out so later calls for this permission return false
                            // at once.
                            PlayerPrefsSerializer.Set(permissionKey, true);
                            return permissionAuthorized;
                        case 2:
                            return permissionAuthorized;
                    }
                    // Any response outside 0 to 2 also repeats the loop.
                    continue;
                }
                break;
            }

            return permissionAuthorized;
        }
    }
}
