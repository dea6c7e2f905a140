using System.Threading.Tasks;
using System.Text;
using System;
using ModestTree.NativeUtils;
using ModestTree.Util;

namespace ModestTree.Common
{
    /// <summary>
    /// Shows the system prompt for one device permission and, if access is still refused, a popup
    /// that can open the settings app, store a "don't ask again" choice, or carry on. Every public
    /// request returns true only when access was granted.
    /// </summary>
    public class DevicePermissionManager
    {
        /// <summary>
        /// These strings are the keys of saved "don't ask again" flags in the stored settings.
        /// Renaming one means choices the user already saved are no longer found.
        /// </summary>
        private const string _dontAskMicrophoneKey = "dontAskMicrophone";
        private const string _dontAskCameraKey = "dontAskCamera";
        private const string _dontAskReadKey = "dontAskRead";
        private const string _dontAskWriteKey = "dontAskWrite";
        private const string _dontAskPhotos = "dontAskPhotos";
        private const string _dontAskLocalNetworkKey = "dontAskLocalNetwork";

        private const string _defaultMicrophoneMessage =
            "We were unable to access your microphone.";

        private const string _defaultCameraMessage =
            "We were unable to access your camera.";

        private const string _defaultReadMessage =
            "We were unable to get read access.";

        private const string _defaultWriteMessage =
            "We were unable to get write access.";

        private const string _defaultPhotosMessage =
            "We are unable to access Gallery.";

        private const string _defaultLocalNetworkMessage =
            "We were unable to access Local Network.";

        ICommonPopupHandler _commonPopupHandler;
        NativePermissionsHandler _nativePermissionsHandler;
        SavedSettingsHelper _savedSettingsHelper;
        readonly StringBuilder _messageBuilder = new StringBuilder();

        public DevicePermissionManager(
            ICommonPopupHandler commonPopupHandler,
            NativePermissionsHandler nativePermissionsHandler,
            SavedSettingsHelper savedSettingsHelper)
        {
            _commonPopupHandler = commonPopupHandler;
            _nativePermissionsHandler = nativePermissionsHandler;
            _savedSettingsHelper = savedSettingsHelper;
        }

        public async Task<bool> RequestLocalNetwork(
            string ip,
            int port,
            string reason = null)
        {
            // The builder is shared by all requests. Its text is turned into a string before the
            // first await, so the popup message is fixed before another request can clear the
            // builder.
            _messageBuilder.Clear();
            _messageBuilder.Append(
                "Unable to communicate with devices on your local network. "
                    + "Enable this permission to connect successfully.");

            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine(reason);
            }

            // The key is null here, so this popup offers only "Settings" and "Continue". No choice
            // is stored, and the popup can come back on every call that is still denied.
            return await RequestPermission(
                () =>
                {
                    return _nativePermissionsHandler.IsLocalNetworkAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestLocalNetwork(ip, port);
                },
                null, // No “don’t ask again” for this permission
                "Permission Denied",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Asks user if we can use the microphone
        /// Use when starting proceedure that will write to the microphone.
        /// </summary>
        public async Task<bool> RequestMicrophone(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultMicrophoneMessage);

            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine(reason);
            }

            return await RequestPermission(
                () =>
                {
                    return _nativePermissionsHandler.IsMicrophoneAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestMicrophone();
                },
                _dontAskMicrophoneKey,
                "Microphone Use Blocked",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Asks user if we can use the camera
        /// Use when starting proceedure that will write to the camera.
        /// </summary>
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
                () =>
                {
                    return _nativePermissionsHandler.IsCameraAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestCamera();
                },
                _dontAskCameraKey,
                "Camera Use Blocked",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Asks user if we can read from the file system.
        /// Use if when starting a procedure that will read from filesystem
        /// </summary>
        public async Task<bool> RequestRead(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultReadMessage);

            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine(reason);
            }

            return await RequestPermission(
                () =>
                {
                    return _nativePermissionsHandler.IsReadAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestRead();
                },
                _dontAskReadKey,
                "File System Read Access Blocked",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Asks user if we can write to the file system.
        /// Use if when starting a procedure that will write to filesystem
        /// </summary>
        public async Task<bool> RequestWrite(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultWriteMessage);

            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine(reason);
            }

            return await RequestPermission(
                () =>
                {
                    return _nativePermissionsHandler.IsWriteAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestWrite();
                },
                _dontAskWriteKey,
                "File System Write Access Blocked",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// This uses the same key and texts as RequestWrite. Choosing "Don't Ask" in either popup
        /// stops both requests from asking again.
        /// </summary>
        public async Task<bool> RequestFullStorageAccess(string reason = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultWriteMessage);

            if (!string.IsNullOrEmpty(reason))
            {
                _messageBuilder.AppendLine(reason);
            }

            return await RequestPermission(
                () =>
                {
                    return _nativePermissionsHandler.IsFullMediaAccessAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestFullMediaAuthorized();
                },
                _dontAskWriteKey,
                "File System Write Access Blocked",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Asks user to allow read/write to the photos app.
        /// </summary>
        public async Task<bool> RequestPhotosApp(string message = null)
        {
            _messageBuilder.Clear();
            _messageBuilder.Append(_defaultPhotosMessage);

            if (!string.IsNullOrEmpty(message))
            {
                _messageBuilder.AppendLine(message);
            }

            return await RequestPermission(
                () =>
                {
                    return _nativePermissionsHandler.IsGalleryAuthorized();
                },
                async () =>
                {
                    return await _nativePermissionsHandler.RequestGallery();
                },
                _dontAskPhotos,
                "Photos app access not allowed",
                _messageBuilder.ToString());
        }

        /// <summary>
        /// Runs in this order: check, saved "don't ask", native request, then popup. Choosing
        /// "Settings" starts the loop again, so the check and the native request run again after
        /// the user returns. The loop ends only on a grant or a choice other than "Settings". Every
        /// non-grant return is false.
        /// </summary>
        async Task<bool> RequestPermission(Func<bool> checkPermission, Func<Task<bool>> acquirePermission, string permissionKey, string title, string message)
        {
            // Loop is here to check the permission again after the user returns
            // from the settings app.
            while (true)
            {
                // Step 1: Instantly check if we already have permission
                if (checkPermission == null)
                {
                    // With no way to check, the permission is treated as denied.
                    return false;
                }

                var permissionAuthorized = checkPermission();

                if (permissionAuthorized)
                {
                    return permissionAuthorized;
                }

                // Step 2: If the user chose "Don't Ask Again," skip requesting permission
                var settings = _savedSettingsHelper.GetSettings();

                // A stored true flag skips both the native request and the popup. A missing key or
                // a false value means the user has not opted out. The ContainsKey test comes
                // first, so a missing key is never read through the indexer.
                if (permissionKey != null && settings.DevicePermissions.ContainsKey(permissionKey) && settings.DevicePermissions[permissionKey])
                {
                    return permissionAuthorized;
                }

                // Step 3: Check if App can request permission itself. That check is out of control of developer and project.
                // If still not authorized, fall through and show the alert.
                if (acquirePermission != null)
                {
                    // Whether the system shows its own prompt here is up to the platform. It may
                    // return false at once without asking the user.
                    permissionAuthorized = await acquirePermission();

                    if (permissionAuthorized)
                    {
                        return permissionAuthorized;
                    }
                }

                // Step 4: If permission is still not granted, show an alert.
                // If a permission key is NOT provided then the message should be displayed
                // without the option to never prompt again. The developer must always handle
                // this case this is how ios handles undoing a remove never prompt.
                // Ios does not show the open settings app option for all alerts.
                if (permissionKey != null)
                {
                    // The button order sets the result indices used below: 0 Settings, 1 Don't
                    // Ask, 2 Continue.
                    int result = await _commonPopupHandler.GetChoiceAsync(
                            title,
                            message,
                            "Settings",
                            "Don't Ask",
                            "Continue"
                        );

                    switch (result)
                    {
                        case 0: // Settings
                            // After the settings app is opened, continue goes back to the check at
                            // the top of the loop.
                            await _nativePermissionsHandler.OpenSettings();
                            continue;
                        case 1: // Don't Ask
                            // The flag is written to the settings object and then saved, so later
                            // calls with this key return false at the saved-flag check.
                            settings.DevicePermissions[permissionKey] = true;
                            _savedSettingsHelper.SaveSettings();
                            return permissionAuthorized;
                        case 2: // Continue
                        // Any index other than 0 or 1 is handled like "Continue".
                        default:
                            return permissionAuthorized;
                    }
                }
                else
                {
                    // Without "Don't Ask" the indices shift: 0 Settings, 1 Continue.
                    int result = await _commonPopupHandler.GetChoiceAsync(
                            title,
                            message,
                            "Settings",
                            "Continue"
                        );

                    switch (result)
                    {
                        case 0: // Settings
                            await _nativePermissionsHandler.OpenSettings();
                            continue;
                        case 1: // Continue
                        // Any index other than 0 is handled like "Continue".
                        default:
                            return permissionAuthorized;
                    }
                }
            }
        }
    }
}
