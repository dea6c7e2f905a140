/*
 * Checks whether this app's build version matches the version a server reports for the current
 * platform, and prompts the user when it doesn't. StartProductVersion caches the last server URL
 * and its result, so repeated calls for that URL reuse the result and only show prompts again when
 * forcePrompts is set. A fresh check requests local network permission, fetches server info, then
 * fetches the platform's product version; any failure along the way counts as compatible. On a
 * mismatch, CheckVersionResults warns if the app is ahead or offers an update if it is behind.
 * Accepting an update opens a store URL on mobile, or downloads and launches an installer on
 * standalone and then fires a quit signal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using ModestTree.Common;
using ModestTree;
using UnityEngine;
using static ModestTree.Common.ApiHelper;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ProductVersionController : DisposableCollectorBase
	{
		readonly InstallerDownloadController _installerDownloadController;
		readonly DevicePermissionManager _devicePermissionManager;
		readonly ProductSceneSettings _sceneSettings;
		readonly PopupController _popupController;
		readonly PortalHelper _portalHelper;
		readonly SignalBus _signalBus;

		/// <summary>
		/// Single-entry cache keyed only by URL: once a URL has a result, later calls for it never
		/// query the server again, and a check against a different URL replaces the entry.
		/// </summary>
		string _lastTestedServer;
		Result _lastTestedResult;

		public ProductVersionController(InstallerDownloadController installerDownloadController,
			DevicePermissionManager devicePermissionManager,
			ProductSceneSettings sceneSettings, PopupController popupController,
			PortalHelper portalHelper, SignalBus signalBus)
		{
			_installerDownloadController = installerDownloadController;
			_devicePermissionManager = devicePermissionManager;
			_sceneSettings = sceneSettings;
			_popupController = popupController;
			_portalHelper = portalHelper;
			_signalBus = signalBus;
		}

		/// <summary>
		/// Same as the full overload, with forcePrompts and hasSerializationError both false.
		/// </summary>
		public async Task<Result> StartProductVersion(string apiUrl, bool isStartupCheck, CancellationToken token)
		{
			return await StartProductVersion(apiUrl, isStartupCheck, false, false, token);
		}

		public async Task<Result> StartProductVersion(string apiUrl, bool isStartupCheck, bool forcePrompts, bool hasSerializationError, CancellationToken token)
		{
			// A cached result is returned before the startup-setting check below, so it is
			// returned even when CheckForVersionUpdate is off.
			if (_lastTestedResult != null && _lastTestedServer == apiUrl)
			{
				// The assignment inside the condition re-evaluates compatibility against the
				// current build before deciding, and prompts again only if it is still mismatched;
				// WillUpdate keeps its old value otherwise.
				if (forcePrompts && !(_lastTestedResult.IsCompatibleVersion = GetIsCompatibleVersion(_lastTestedResult.Info)))
				{
					_lastTestedResult.WillUpdate = await CheckVersionResults(apiUrl, isStartupCheck, hasSerializationError, _lastTestedResult.Info, _lastTestedResult.Url, token);
				}
				return _lastTestedResult;
			}

			// This early result is not cached, so a later non-startup call for the same URL still
			// queries the server.
			if (isStartupCheck && !_sceneSettings.Frontend.CheckForVersionUpdate)
			{
				return new Result { IsCompatibleVersion = true };
			}

			var versionResult = await GetProductVersionOnServer(apiUrl, token);

			Result result = new Result
			{
				Info = versionResult?.Release,
				Url = versionResult?.Url,
			};

			// Info is null whenever GetProductVersionOnServer returned null (editor, WebGL, empty
			// URL, permission error, failed request), and that case is treated as compatible.
			if (result.Info != null)
			{
				//never check again once it has been checked once, we were running into an issue where the app would check the 
				//version of the server mutiple times during loading and end up with different results each time
				//TheResult:  Multiple popups.
				_sceneSettings.Frontend.CheckForVersionUpdate = false;

				result.IsCompatibleVersion = GetIsCompatibleVersion(result.Info);

				if (result.IsCompatibleVersion == false)
				{
					result.WillUpdate = await CheckVersionResults(apiUrl, isStartupCheck, hasSerializationError, result.Info, result.Url, token);
				}
			}
			else
			{
				result.IsCompatibleVersion = true;
			}
			// Both successful and failed lookups are cached, so a failed lookup is not retried for
			// the same URL.
			_lastTestedServer = apiUrl;
			_lastTestedResult = result;
			return result;
		}

		private bool GetIsCompatibleVersion(BuildVersionInfo info)
		{
			bool isBehind = BuildVersionHelper.IsBehindGivenVersion(info);
			bool isAhead = BuildVersionHelper.IsAheadGivenVersion(info);
			return isAhead == false && isBehind == false;//only be compatible if we are on the same version as the server
		}
		
		/// <summary>
		/// The ahead and behind checks are independent, and only the behind branch sets willUpdate.
		/// During startup the loading screen is hidden around each popup so the popup is visible,
		/// then shown again.
		/// </summary>
		private async Task<bool>
			CheckVersionResults(string apiUrl, bool isStartupCheck, bool hasSerializationError,
				BuildVersionInfo info,
				string downloadUrl, CancellationToken token)
		{
			bool willUpdate = false;
			if (BuildVersionHelper.IsAheadGivenVersion(info))
			{
				if (isStartupCheck)
				{
					_signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
				}
				await ShowServerVersionWarning(apiUrl, info, token);
				if (isStartupCheck)
				{
					_signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
				}
			}

			if (BuildVersionHelper.IsBehindGivenVersion(info))
			{
				if (isStartupCheck)
				{
					_signalBus.Fire(ShowLoadingScreenSignal.HideLoading);
				}
				willUpdate = await ShowVersionUpdatePopup(apiUrl, hasSerializationError, info, downloadUrl, token);
				if (isStartupCheck)
				{
					_signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
				}
			}

			return willUpdate;
		}

		private async Task<PortalHelper.VersionResult> GetProductVersionOnServer(string apiUrl, CancellationToken token)
		{
			// Returning null here makes the caller treat the server as compatible.
			if (UnityPlatformHelper.IsEditor || UnityPlatformHelper.IsWebGL)
			{
				return null;
			}

			if (string.IsNullOrEmpty(apiUrl))
			{
				return null;
			}

			// The Uri constructor throws on a malformed URL; that is caught along with permission
			// failures, logged, and turned into null.
			try
			{
				var uri = new Uri(apiUrl);
				await _devicePermissionManager.RequestLocalNetwork(uri.Host, uri.Port);
			}
			catch (Exception e)
			{
				Log.Error($"Failed to request local network permission for {apiUrl}. Exception: {e}");
				return null;
			}

			// The request gets a default token, so it runs uncancelled; the caller's token is
			// checked before and after instead, and a cancellation escapes as
			// OperationCanceledException.
			token.ThrowIfCancellationRequested();
			var infoResult = await _portalHelper.GetServerInfo(apiUrl, default(CancellationToken));
			token.ThrowIfCancellationRequested();
			// Server info only gates the version request; its contents are not used.
			if (!infoResult.Succeeded)
			{
				return null;
			}

			string apiEndpoint;
			// Quest is tested inside the Android branch because it also reports as Android.
			if (UnityPlatformHelper.IsStandalone)
			{
				apiEndpoint = "xplorerplayerpc";
			}
			else if (UnityPlatformHelper.IsIos)
			{
				apiEndpoint = "xplorerplayerios";
			}
			else if (UnityPlatformHelper.IsAndroid)
			{
				if (UnityPlatformHelper.IsOculusQuest)
				{
					apiEndpoint = "xplorerplayerquest";
				}
				else
				{
					apiEndpoint = "xplorerplayerandroid";
				}
			}
			else
			{
				apiEndpoint = "xplorerplayer";
			}

			var versionResult = await _portalHelper.GetProductVersion(apiUrl, apiEndpoint);

			token.ThrowIfCancellationRequested();

			// A missing Release counts as failure too, so a non-null result always carries version
			// info.
			if (!versionResult.Succeeded || versionResult.Release == null)
			{
				Log.Error("Failed to get the current version of Xplorer from the server");
				return null;
			}
			return versionResult;
		}

		private async Task<bool> ShowServerVersionWarning(string apiUrl, BuildVersionInfo serverVersion, CancellationToken token)
		{
			var appVersion = BuildVersionHelper.VersionInfo;
			// Missing parts fall back to 0, so a null app version prints as "0.0.0". The true
			// return is ignored by the caller.
			string localVersion = $"{appVersion?.SuperMajor ?? 0}.{appVersion?.Major ?? 0}.{appVersion?.Minor ?? 0}";
			string serverVersionString = $"{serverVersion?.SuperMajor ?? 0}.{serverVersion?.Major ?? 0}.{serverVersion?.Minor ?? 0}";
			var msg = $"{UrlUtil.GetHostname(apiUrl)} is running version {serverVersionString} which is not supported by this Xplorer Player App version {localVersion}. Continuing may result in unexpected behavior. Login to a compatible server or use a compatible app to resolve the issue.";
			await _popupController.ShowWarningPopup(msg, "OK", token);
			return true;
		}

		private async Task<bool> ShowVersionUpdatePopup(string apiUrl, bool hasSerializationError, BuildVersionInfo serverVersion, string url, CancellationToken token)
		{
			var myVersion = BuildVersionHelper.VersionInfo;
			string myVersionString = $"{myVersion.SuperMajor}.{myVersion.Major}.{myVersion.Minor}";
			string serverVersionString = $"{serverVersion.SuperMajor}.{serverVersion.Major}.{serverVersion.Minor}";
			string updatePopupHeaderText = null;
			// Header text depends on the platform, with Quest checked before generic Android.
			if (UnityPlatformHelper.IsAndroid)
			{
				if (UnityPlatformHelper.IsOculusQuest)
				{
					updatePopupHeaderText = "Would you like to open the Meta Store to update the app?";
				}
				else
				{
					updatePopupHeaderText = $"Would you like to open the Google Play Store to update the app?";
				}
			}
			else if (UnityPlatformHelper.IsIos)
			{
				updatePopupHeaderText = $"Would you like to open the App Store to update the app?";
			}
			else
			{
				updatePopupHeaderText = $"Would you like to update?";
			}

			bool willUpdate = await _popupController.ShowUpdatePopup(hasSerializationError, updatePopupHeaderText, myVersionString, serverVersionString);

			if (willUpdate)
			{
				// Mobile platforms hand the URL to the store, while standalone downloads and runs
				// an installer.
				if (UnityPlatformHelper.IsAndroid)
				{
					Application.OpenURL(url);
				}
				else if (UnityPlatformHelper.IsIos)
				{
					Application.OpenURL(url);
				}
				else if (UnityPlatformHelper.IsStandalone)
				{
					string filePath;
					try
					{
						filePath = await _installerDownloadController.StartDownload(url, token);
					}
					catch (OperationCanceledException)
					{
						return false;
					}

					// When the installer file exists it is launched with its arguments and the app
					// asks to quit. A non-empty path with no file shows a warning, while an empty
					// or null path shows nothing.
					if (System.IO.File.Exists(filePath))
					{
						WindowsUtil.OpenImageWithArgs(filePath, new WindowsUtil.WindowsArgument("Update"), new WindowsUtil.WindowsArgument("SS")); 
						_signalBus.Fire(new ApplicationWantsToQuitSignal());
					}
					else if (!string.IsNullOrEmpty(filePath))
					{
						await _popupController.ShowWarningPopup("There was a problem downloading and running the update.", "OK", token);
					}
				}
			}
			// Returns the user's choice even on platforms where no action was taken.
			return willUpdate;
		}

		/// <summary>
		/// IsCompatibleVersion is also true when the server version could not be fetched, so it
		/// does not prove the versions matched.
		/// </summary>
		public class Result
		{
			public bool IsCompatibleVersion;
			public bool WillUpdate;

			public string Message;
			public string Url;
			public BuildVersionInfo Info;
		}
	}
}
