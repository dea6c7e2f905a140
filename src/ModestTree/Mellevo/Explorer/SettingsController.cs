/*
 * Drives a settings screen that can be shown by several SettingsView instances at once, keeping
 * their server, proxy, certificate-pinning, VR and language controls in step. RegisterView wires
 * each view: field edits update shared fields on the controller and are copied into the other
 * views, while action buttons push an event into one of seven subjects. StartSettings fills the
 * registered views from ProductSceneSettings, then loops on the first event from those subjects
 * and runs the matching action until a server reset or a successful connection ends it. Proxy
 * values are persisted by SaveProxySettings, and a failed proxy check restores the previous stored
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using UniRx;
using UnityEngine.Assertions;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class SettingsController : DisposableCollectorBase
	{
		/// <summary>
		/// Each subject carries one button press from a view's subscription to the await in the
		/// StartSettings loop; the loop subscribes again on each pass.
		/// </summary>
		readonly Subject _deleteAccountStream = new Subject();
		readonly Subject _verifyServerStream = new Subject();
		readonly Subject _resetServerStream = new Subject();
		readonly Subject _verifyProxyStream = new Subject();
		readonly Subject _resetProxyStream = new Subject();
		readonly Subject _sendLogsStream = new Subject();
		readonly Subject _infoStream = new Subject();
		/// <summary>
		/// Every view whose controls are kept in step; views registered after StartSettings has
		/// filled them are not filled by it.
		/// </summary>
		readonly List<SettingsView> _activeViews = new List<SettingsView>();
		readonly AssertPopupErrorSender _assertPopupErrorSender;
		readonly ProductSceneSettings _sceneSettings;
		readonly JsonWebServiceProxy _jsonWebServiceProxy;
		readonly SavedSettingsHelper _settingsHelper;
		readonly VrSelectionHandler _vrSelectionHandler;
		readonly ICommonPopupHandler _popupHandler;
		readonly PopupController _popupController;
		readonly AsyncProcessor _asyncProcessor;
		readonly ProductVersionController _productVersionController;
		readonly LicenseHelper _licenseHelper;
		readonly PortalHelper _portalHelper;
		readonly SignalBus _signalBus;

		/// <summary>
		/// Specific cultures plus neutral cultures, ordered by Name; the language dropdown of each
		/// view gets options in this order, so an index into this list is also an option index.
		/// </summary>
		List<CultureInfo> _cultures;

		/// <summary>
		/// Working copies of the settings shown on screen; edits land here first and reach the
		/// stored settings only through the save paths below.
		/// </summary>
		string _preferredLanguage;
		/// <summary>
		/// False until StartSettings has filled the views and again once it exits, so buttons and
		/// dropdown changes are ignored outside that window.
		/// </summary>
		bool _allowInput;
		bool _isOffline;
		bool _autoDetectVr;
		bool _vrPreference;
		string _serverUrl;
		string _proxyDomain;
		string _proxyPort;
		string _proxyUsername;
		string _proxyPassword;
		bool _disableCertPinning;
		/// <summary>
		/// Allows only one proxy verification to run its save, request and restore steps at a time.
		/// </summary>
		SemaphoreSlim _proxyVerifySemaphore = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Source for the running proxy verification; null when none has been started or after it
		/// was cancelled.
		/// </summary>
		CancellationTokenSource _proxyVerifyCancelSource;

		public SettingsController(
			AssertPopupErrorSender assertPopupErrorSender,
			ProductSceneSettings sceneSettings,
			JsonWebServiceProxy jsonWebServiceProxy,
			SavedSettingsHelper settingsHelper,
			VrSelectionHandler vrSelectionHandler,
			ICommonPopupHandler popupHandler,
			PopupController popupController,
			AsyncProcessor asyncProcessor,
			ProductVersionController productVersionController,
			LicenseHelper licenseHelper,
			PortalHelper portalHelper,
			SignalBus signalBus)
		{
			_assertPopupErrorSender = assertPopupErrorSender;
			_sceneSettings = sceneSettings;
			_jsonWebServiceProxy = jsonWebServiceProxy;
			_settingsHelper = settingsHelper;
			_vrSelectionHandler = vrSelectionHandler;
			_popupHandler = popupHandler;
			_popupController = popupController;
			_asyncProcessor = asyncProcessor;
			_productVersionController = productVersionController;
			_licenseHelper = licenseHelper;
			_portalHelper = portalHelper;
			_signalBus = signalBus;

			// Neutral cultures are added without the invariant culture, and the whole list is
			// sorted by Name, so the order is the same for every view.
			_cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(cultureInfo => cultureInfo).Concat((CultureInfo.GetCultures(CultureTypes.NeutralCultures)).Except(CultureInfo.InvariantCulture).Select(cultureInfo => cultureInfo)).OrderBy(cultureInfo => cultureInfo.Name).ToList();
		}

		/// <summary>
		/// Adds the view to the shared list and subscribes its controls; subscriptions are tied to
		/// the view, but the two navigation groups are tied to this controller.
		/// </summary>
		public void RegisterView(SettingsView view)
		{
			_activeViews.Add(view);

			// The proxy helper gets the view's four proxy fields and their status labels, and is
			// used later by OnProxySubmit to check the field values.
			var proxyGroupSettings = new ProxyGroupHelper.Settings();
			proxyGroupSettings.DomainInputField = view.Panel.ProxyDomainField;
			proxyGroupSettings.DomainInputStatus = view.Panel.ProxyDomainStatus;
			proxyGroupSettings.PortInputField = view.Panel.ProxyPortField;
			proxyGroupSettings.PortInputStatus = view.Panel.ProxyPortStatus;
			proxyGroupSettings.UsernameInputField = view.Panel.ProxyUsernameField;
			proxyGroupSettings.UsernameInputStatus = view.Panel.ProxyUsernameStatus;
			proxyGroupSettings.PasswordInputField = view.Panel.ProxyPasswordField;
			proxyGroupSettings.PasswordInputStatus = view.Panel.ProxyPasswordStatus;
			proxyGroupSettings.SignalBus = _signalBus;
			view.ProxyGroup = new ProxyGroupHelper(_signalBus, proxyGroupSettings);
			view.ProxyGroup.AddTo(view);

			var serverInputFieldNavigation = new MgInputFieldNavigationGroup();
			serverInputFieldNavigation.Add(view.Panel.ServerNameField);
			serverInputFieldNavigation.Add(view.Panel.ServerUrlField);
			serverInputFieldNavigation.AddTo(this);

			// Both server fields run the same submit and click handlers; only their value-change
			// handlers differ, converting name to address or address to name.
			view.Panel.ServerNameField.ValueChangeStream.Subscribe(_ => OnServerNameValueChanged(view)).AddTo(view);
			view.Panel.ServerNameField.SubmitStream.Subscribe(_ => OnServerFieldSubmit()).AddTo(view);
			view.Panel.ServerNameField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

			view.Panel.ServerUrlField.ValueChangeStream.Subscribe(_ => OnServerUrlValueChanged(view)).AddTo(view);
			view.Panel.ServerUrlField.SubmitStream.Subscribe(_ => OnServerFieldSubmit()).AddTo(view);
			view.Panel.ServerUrlField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

			var inputFieldNavigation = new MgInputFieldNavigationGroup();
			inputFieldNavigation.Add(view.Panel.ProxyDomainField);
			inputFieldNavigation.Add(view.Panel.ProxyPortField);
			inputFieldNavigation.Add(view.Panel.ProxyUsernameField);
			inputFieldNavigation.Add(view.Panel.ProxyPasswordField);
			inputFieldNavigation.AddTo(this);

			view.Panel.ProxyDomainField.ValueChangeStream.Subscribe(_ => OnDomainValueChanged(view)).AddTo(view);
			view.Panel.ProxyDomainField.SubmitStream.Subscribe(_ => OnProxySubmit(view)).AddTo(view);
			view.Panel.ProxyDomainField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

			view.Panel.ProxyPortField.ValueChangeStream.Subscribe(_ => OnPortValueChanged(view)).AddTo(view);
			view.Panel.ProxyPortField.SubmitStream.Subscribe(_ => OnProxySubmit(view)).AddTo(view);
			view.Panel.ProxyPortField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

			view.Panel.ProxyUsernameField.ValueChangeStream.Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);
			view.Panel.ProxyUsernameField.SubmitStream.Subscribe(_ => OnProxySubmit(view)).AddTo(view);
			view.Panel.ProxyUsernameField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

			view.Panel.ProxyPasswordField.ValueChangeStream.Subscribe(_ => OnPasswordValueChanged(view)).AddTo(view);
			view.Panel.ProxyPasswordField.SubmitStream.Subscribe(_ => OnProxySubmit(view)).AddTo(view);
			view.Panel.ProxyPasswordField.Events.ControlPress.Subscribe(_ => OnInputFieldClicked()).AddTo(view);

			view.Panel.CertificatePinToggle.ValueChangeStream.Subscribe(x => OnCertificatePinToggleChanged(view, x)).AddTo(view);
			// Verify Proxy passes true so any running verification is cancelled before the fields
			// are checked; OnProxySubmit cancels it again once the fields pass.
			view.Panel.VerifyProxyButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.VerifyProxyButton, () => OnProxySubmit(view), true)).AddTo(view);
			view.Panel.ResetProxyButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.ResetProxyButton, () => _resetProxyStream.OnNext(Unit.Default))).AddTo(view);
			view.Panel.ConnectToServerButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.ConnectToServerButton, () => _verifyServerStream.OnNext(Unit.Default))).AddTo(view);
			view.Panel.ResetSavedUrlButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.ResetSavedUrlButton, () => _resetServerStream.OnNext(Unit.Default))).AddTo(view);
			view.Panel.AccountDeletionButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.AccountDeletionButton, () => _deleteAccountStream.OnNext(Unit.Default))).AddTo(view);
			view.Panel.AutoDetectVrToggleButton.Events.ControlPress.Subscribe(_ => OnAutoDetectVrToggleButtonPressed()).AddTo(view);
			view.Panel.VrToggleButton.Events.ControlPress.Subscribe(_ => OnVrToggleButtonPressed()).AddTo(view);
			view.Panel.SuiteVersionPanel.Events.ControlPress.Subscribe(_ => OnSuiteVersionPanelPressed()).AddTo(view);
			view.Panel.AppVersionPanel.Events.ControlPress.Subscribe(_ => OnAppVersionPanelPressed()).AddTo(view);
			view.Panel.InfoButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.InfoButton, () => _infoStream.OnNext(Unit.Default))).AddTo(view);
			view.Panel.LogButton.Events.ControlPress.Subscribe(_ => OnOnlineButtonPressed(view.Panel.LogButton, () => _sendLogsStream.OnNext(Unit.Default))).AddTo(view);

			// Options are added after this subscription, in _cultures order, so an option index
			// equals the culture's index in _cultures.
			view.Panel.LanguageDropdown.SelectedItemChangeStream.Subscribe(args => OnLanguageDropdownValueChanged(args, view)).AddTo(view);

			foreach(var cultureInfo in _cultures)
			{
				view.Panel.LanguageDropdown.AddOption(cultureInfo.DisplayName, null, null, cultureInfo);
			}
		}

		/// <summary>
		/// Only drops the view from the shared list; its subscriptions live until the view itself
		/// is disposed.
		/// </summary>
		public void UnregisterView(SettingsView view)
		{
			_activeViews.Remove(view);
		}

		/// <summary>
		/// Fills the screen from the saved settings and handles its buttons until the saved server
		/// is reset or a server connects; both end the screen so the user logs in again.
		/// </summary>
		public async Task<bool> StartSettings(CancellationToken token)
		{
			_isOffline = _sceneSettings.Server.OfflineMode;
			_autoDetectVr = _vrSelectionHandler.AutoDetectVr;
			_vrPreference = _vrSelectionHandler.SavedPreference;
			_serverUrl = _isOffline ? string.Empty : _sceneSettings.Server.ApiUrl;

			// A stored "host:port" proxy gives its domain and port; no colon leaves the port empty.
			var proxyUrl = _sceneSettings.Proxy.Url ?? string.Empty;
			// For example "proxy.local:8080" gives domain "proxy.local" and port "8080"; any text
			// after a second colon is dropped.
			_proxyDomain = proxyUrl.Split(':')[0];
			_proxyPort = proxyUrl.Contains(":") ? proxyUrl.Split(':')[1] : string.Empty;
			_proxyUsername = _sceneSettings.Proxy.Username;
			_proxyPassword = _sceneSettings.Proxy.Password;
			_disableCertPinning = _sceneSettings.Proxy.DisableCertPinning;
			_preferredLanguage = _sceneSettings.LanguageInfo.UserPreferredLanguage;

			// FindIndex gives -1 when the saved language is not in the list, and the dropdowns
			// then keep their current selection.
			var languageIndex = _cultures.FindIndex(cultureInfo => cultureInfo.Name == _preferredLanguage);
			foreach (var view in _activeViews)
			{
				view.Panel.ServerNameField.Text = _isOffline ? string.Empty : ApiHelper.ServerAddressToName(_serverUrl);
				view.Panel.ServerUrlField.Text = _serverUrl;
				UpdateProxyUi(view);

				if (languageIndex >= 0)
				{
					view.Panel.LanguageDropdown.SelectedOption = view.Panel.LanguageDropdown.Options[languageIndex];
				}
				view.Panel.AutoDetectVrToggleCheck.gameObject.SetActive(_autoDetectVr);
				view.Panel.VrToggleCheck.gameObject.SetActive(_vrPreference);
			}

			RefreshViews();

			// Input is allowed only after the fields are filled, so filling them is no user edit.
			_allowInput = true;
			try
			{
				// Each pass subscribes afresh with Take(1), so exactly one press is acted on per
				// pass, and a press sent while an earlier action is still being awaited has no
				// waiting subscriber in this loop.
				while (true)
				{
					var resetServerTask = _resetServerStream.Take(1).ToTask(token);
					var verifyServerTask = _verifyServerStream.Take(1).ToTask(token);
					var verifyProxyTask = _verifyProxyStream.Take(1).ToTask(token);
					var resetProxyTask = _resetProxyStream.Take(1).ToTask(token);
					var infoTask = _infoStream.Take(1).ToTask(token);
					var deleteAccountTask = _deleteAccountStream.Take(1).ToTask(token);
					var sendLogsTask = _sendLogsStream.Take(1).ToTask(token);

					var result = await Task.WhenAny(resetServerTask, verifyServerTask, verifyProxyTask,
						resetProxyTask, infoTask, deleteAccountTask, sendLogsTask);
					// Tasks from ToTask(token) end as cancelled rather than throwing inside
					// WhenAny, so this line is what turns a cancelled token into an exit through
					// the finally block.
					token.ThrowIfCancellationRequested();

					if (result == resetServerTask)
					{
						// The licence goes back to the server it came from before the address is
						// forgotten.
						_asyncProcessor.Process(_licenseHelper.ReturnLicense(ApiHelper.ApiUrl, null));
						// The screen is left in offline mode with no saved address, both in memory
						// and in the stored settings.
						_isOffline = true;
						_serverUrl = string.Empty;
						_portalHelper.SaveApiUrl(string.Empty);
						_sceneSettings.Server.ApiUrl = string.Empty;
						_signalBus.Fire(new FrontendToastMessageSignal("Server", "No server saved, returning to login screen.", ToastHandler.Types.Info));
						return true;
					}

					if (result == verifyServerTask)
					{
						// Only a server that answers ends the screen; a failure waits for the next
						// press.
						if (await VerifyServer(_serverUrl, token))
						{
							return true;
						}
					}
					else if (result == verifyProxyTask)
					{
						// The result is not acted on here; VerifyProxy reports success or failure
						// by toast and restores the old settings itself.
						await VerifyProxy(_serverUrl);
					}
					else if (result == resetProxyTask)
					{
						// A reset clears all four proxy values and pin disabling, shows them in
						// every view and saves them at once, with no verification request.
						_proxyDomain = _proxyPort = _proxyUsername = _proxyPassword = string.Empty;
						_disableCertPinning = false;
						foreach (var view in _activeViews)
						{
							UpdateProxyUi(view);
						}
						SaveProxySettings();
						_signalBus.Fire(new FrontendToastMessageSignal("Proxy Settings", "Reset proxy to default.", ToastHandler.Types.Success));
					}
					else if (result == deleteAccountTask)
					{
						// A cancel has its own toast and a result of type None.
						var deletion = await _popupController.ShowAccountDeletionPopup();
						if (deletion.ToastType != ToastHandler.Types.None)
						{
							_signalBus.Fire(new FrontendToastMessageSignal("Account Deletion", deletion.Message, deletion.ToastType));
						}
					}
					else if (result == sendLogsTask)
					{
						await SendReportAsync();
					}
					else if (result == infoTask)
					{
						await _popupHandler.DisplayMessageAsync("About", BuildVersionHelper.VersionInfo.NullSafeToString(), token);
					}
				}
			}
			finally
			{
				// Runs on every exit, whether by return, cancellation or an exception, so input is
				// blocked and all views hidden.
				_allowInput = false;
				foreach (var view in _activeViews)
				{
					view.Hide();
				}
			}
		}

		/// <summary>
		/// Each view is told whether the screen is online, which is the negation of _isOffline.
		/// </summary>
		public void RefreshViews()
		{
			foreach (var view in _activeViews)
			{
				view.Show(!_isOffline);
			}
		}

		/// <summary>
		/// Writes the working proxy copies into one view's fields and toggle.
		/// </summary>
		private void UpdateProxyUi(SettingsView view)
		{
			view.Panel.ProxyDomainField.Text = _proxyDomain;
			view.Panel.ProxyPortField.Text = _proxyPort;
			view.Panel.ProxyUsernameField.Text = _proxyUsername;
			view.Panel.ProxyPasswordField.Text = _proxyPassword;
			view.Panel.CertificatePinToggle.IsOn = _disableCertPinning;
		}

		/// <summary>
		/// Returns true only when the server info request succeeds; the saved address changes only
		/// on that path.
		/// </summary>
		private async Task<bool> VerifyServer(string url, CancellationToken token)
		{
			var result = await _portalHelper.GetServerInfo(url);
			if (result.Succeeded)
			{
				if (_licenseHelper.IsLicenseValid)
				{
					// The licence is returned to the server in ApiHelper.ApiUrl, so this must run
					// before that address is replaced below.
					_asyncProcessor.Process(_licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License));
				}

				// Trailing characters from UrlUtil.PathSeparators are stripped, and that trimmed
				// form is what is started and saved.
				var fullUrl = _serverUrl.TrimEnd(UrlUtil.PathSeparators);
				await _productVersionController.StartProductVersion(fullUrl, false, token);
				_signalBus.Fire(new FrontendToastMessageSignal("Connect to Server", "Connected to the server. Returning to login screen", ToastHandler.Types.Success));

				// The new address goes to ApiHelper, the persisted store and the scene settings,
				// in that order, after the product version has started.
				ApiHelper.ApiUrl = fullUrl;
				_portalHelper.SaveApiUrl(ApiHelper.ApiUrl);
				_sceneSettings.Server.ApiUrl = ApiHelper.ApiUrl;
			}
			else
			{
				_signalBus.Fire(new FrontendToastMessageSignal("Connect to Server", result.ErrorMessage, ToastHandler.Types.Error));
			}
			return result.Succeeded;
		}

		/// <summary>
		/// Only user changes are mirrored; other views are set without notifying, so their own
		/// handlers do not run in turn.
		/// </summary>
		private void OnCertificatePinToggleChanged(SettingsView view, ToggleValueChange changeValue)
		{
			if (changeValue.UserModified)
			{
				foreach (var activeView in _activeViews)
				{
					if (activeView != view)
					{
						activeView.Panel.CertificatePinToggle.SetIsOnWithoutNotify(changeValue.IsOn);
					}
				}
				if (changeValue.IsOn)
				{
					// The warning appears only on the view where the user turned pin disabling on;
					// _disableCertPinning itself is taken from the toggle later in OnProxySubmit.
					view.ProxyGroup.ShowCertPinWarning();
				}
			}
		}

		/// <summary>
		/// Saves the working proxy values, checks them by requesting server info at the given url,
		/// and on failure puts the previous stored values back.
		/// </summary>
		private async Task<bool> VerifyProxy(string url)
		{
			CancelCurrentProxyVerifyTask();
			// The new source is created before waiting on the semaphore, so a later call can
			// cancel this one even while it is still queued.
			_proxyVerifyCancelSource = new CancellationTokenSource();

			await _proxyVerifySemaphore.WaitAsync();
			try
			{
				_signalBus.Fire(FrontendToastMessageSignal.Clear);
				_signalBus.Fire(new FrontendToastMessageSignal("Updating Proxy Settings", "Verifying proxy settings"));

				// A snapshot of the stored values, taken before SaveProxySettings overwrites them,
				// for the restore on failure.
				string currentProxyUrl = _sceneSettings.Proxy.Url;
				string currentProxyUsername = _sceneSettings.Proxy.Username;
				string currentProxyPassword = _sceneSettings.Proxy.Password;
				bool disableCertPinning = _sceneSettings.Proxy.DisableCertPinning;

				SaveProxySettings();

				var result = await _portalHelper.GetServerInfo(url, _proxyVerifyCancelSource.Token);
				if (result.Succeeded)
				{
					_signalBus.Fire(new FrontendToastMessageSignal("Updating Proxy Settings", "Proxy settings have been verified", ToastHandler.Types.Success));
				}
				else
				{
					// Restores both the scene settings and the persisted proxy details, so a
					// failed check leaves the earlier proxy in use, while the fields on screen
					// keep the values that failed.
					_sceneSettings.Proxy.Url = currentProxyUrl;
					_sceneSettings.Proxy.Username = currentProxyUsername;
					_sceneSettings.Proxy.Password = currentProxyPassword;
					_sceneSettings.Proxy.DisableCertPinning = disableCertPinning;

					_jsonWebServiceProxy.SaveProxyDetails(_sceneSettings.Proxy.Url, _sceneSettings.Proxy.Username, _sceneSettings.Proxy.Password, _sceneSettings.Proxy.DisableCertPinning);
					_signalBus.Fire(new FrontendToastMessageSignal("Failed to Update Proxy Settings", result.ErrorMessage, ToastHandler.Types.Error));
				}

				return result.Succeeded;
			}
			finally
			{
				// Released in finally so a failed or cancelled request does not block the next
				// verification.
				_proxyVerifySemaphore.Release();
			}
		}

		/// <summary>
		/// Sends a report through the error sender and reports the outcome both to the log and as a
		/// toast.
		/// </summary>
		private async Task SendReportAsync()
		{
			Log.Info("Sending error report...");
			var isSuccessful = await _assertPopupErrorSender.SendReportAsync("user specified log");

			if (isSuccessful)
			{
				Log.Info("Error report sent successfully.");
				_signalBus.Fire(new FrontendToastMessageSignal("Sending Error Report", "Error report sent successfully", ToastHandler.Types.Success));
			}
			else
			{
				Log.Info("Error report failed to send.");
				_signalBus.Fire(new FrontendToastMessageSignal("Sending Error Report", "Error report failed to send.", ToastHandler.Types.Error));
			}
		}

		/// <summary>
		/// Shared gate for action buttons: a non-interactable button does nothing, offline mode
		/// only shows a toast, and outside the StartSettings window the press is dropped silently.
		/// </summary>
		private void OnOnlineButtonPressed(IMgButton button, Action action, bool cancelProxyTask = false)
		{
			if (!button.IsInteractable())
			{
				return;
			}

			if (_isOffline)
			{
				_signalBus.Fire(new FrontendToastMessageSignal("Offline Mode", "You are currently offline", ToastHandler.Types.Info));
				return;
			}

			if (_allowInput)
			{
				if (cancelProxyTask)
				{
					CancelCurrentProxyVerifyTask();
				}

				action.Invoke();
			}
		}

		/// <summary>
		/// Flips the auto-detect setting, stores it in the VR handler and shows the matching check
		/// mark on every view.
		/// </summary>
		private void OnAutoDetectVrToggleButtonPressed()
		{
			if (_allowInput)
			{
				_autoDetectVr = !_autoDetectVr;
				_vrSelectionHandler.AutoDetectVr = _autoDetectVr;

				foreach (var view in _activeViews)
				{
					view.Panel.AutoDetectVrToggleCheck.gameObject.SetActive(_autoDetectVr);
				}
			}
		}

		/// <summary>
		/// Flips the saved VR preference the same way, independently of auto-detect.
		/// </summary>
		private void OnVrToggleButtonPressed()
		{
			if (_allowInput)
			{
				_vrPreference = !_vrPreference;
				_vrSelectionHandler.SavedPreference = _vrPreference;

				foreach (var view in _activeViews)
				{
					view.Panel.VrToggleCheck.gameObject.SetActive(_vrPreference);
				}
			}
		}

		/// <summary>
		/// Copies the suite version text to the clipboard; NullSafeToString guards a missing
		/// version.
		/// </summary>
		private void OnSuiteVersionPanelPressed()
		{
			Clipboard.Text = BuildVersionHelper.SuiteVersionInfo.NullSafeToString();
		}

		private void OnAppVersionPanelPressed()
		{
			Clipboard.Text = BuildVersionHelper.VersionInfo.NullSafeToString();
		}

		/// <summary>
		/// Only warns when offline; the field still accepts input.
		/// </summary>
		private void OnInputFieldClicked()
		{
			if (_isOffline)
			{
				_signalBus.Fire(new FrontendToastMessageSignal("Proxy Settings", "You are currently offline", ToastHandler.Types.Warning));
			}
		}

		private void OnServerNameValueChanged(SettingsView sourceView)
		{
			// Ignores changes the field does not flag as modified.
			if (!sourceView.Panel.ServerNameField.IsModified)
			{
				return;
			}

			var serverName = sourceView.Panel.ServerNameField.Text;
			// The typed name is turned into an address, which is written to the source view's URL
			// field and then copied with the name into every other view.
			_serverUrl = ApiHelper.ServerNameToAddress(serverName);
			sourceView.Panel.ServerUrlField.Text = _serverUrl;

			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ServerNameField.Text = serverName;
					view.Panel.ServerUrlField.Text = _serverUrl;
				}
			}
		}

		private void OnServerUrlValueChanged(SettingsView sourceView)
		{
			if (!sourceView.Panel.ServerUrlField.IsModified)
			{
				return;
			}

			// The reverse of the name handler: the typed address, after the domain rewrite below,
			// gives the name shown in every view.
			_serverUrl = sourceView.Panel.ServerUrlField.Text;
			// automatically change servers on the legacy domain to point to the current domain
			if (_serverUrl.Contains(".legacy-portal.example"))
			{
				_serverUrl = _serverUrl.Replace(".legacy-portal.example", ".portal.example");
			}

			var serverName = ApiHelper.ServerAddressToName(_serverUrl);
			sourceView.Panel.ServerNameField.Text = serverName;

			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ServerNameField.Text = serverName;
					view.Panel.ServerUrlField.Text = _serverUrl;
				}
			}
		}

		/// <summary>
		/// Enter in either server field trims the address and asks the loop to connect; this path
		/// has no interactable, offline or input check, unlike the connect button.
		/// </summary>
		private void OnServerFieldSubmit()
		{
			_serverUrl = _serverUrl.Trim();
			_verifyServerStream.OnNext(Unit.Default);
		}

		/// <summary>
		/// The proxy field handlers follow one pattern: take the modified text as the working value
		/// and copy it into the same field of every other view.
		/// </summary>
		private void OnDomainValueChanged(SettingsView sourceView)
		{
			if (!sourceView.Panel.ProxyDomainField.IsModified)
			{
				return;
			}

			_proxyDomain = sourceView.Panel.ProxyDomainField.Text;

			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyDomainField.Text = _proxyDomain;
				}
			}
		}

		private void OnPortValueChanged(SettingsView sourceView)
		{
			if (!sourceView.Panel.ProxyPortField.IsModified)
			{
				return;
			}

			_proxyPort = sourceView.Panel.ProxyPortField.Text;

			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyPortField.Text = _proxyPort;
				}
			}
		}

		private void OnUsernameValueChanged(SettingsView sourceView)
		{
			if (!sourceView.Panel.ProxyUsernameField.IsModified)
			{
				return;
			}

			_proxyUsername = sourceView.Panel.ProxyUsernameField.Text;

			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyUsernameField.Text = _proxyUsername;
				}
			}
		}

		private void OnPasswordValueChanged(SettingsView sourceView)
		{
			if (!sourceView.Panel.ProxyPasswordField.IsModified)
			{
				return;
			}

			_proxyPassword = sourceView.Panel.ProxyPasswordField.Text;

			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyPasswordField.Text = _proxyPassword;
				}
			}
		}

		/// <summary>
		/// Calls CancelAndDispose on the current source, if any, then clears the field so the next
		/// verification creates its own.
		/// </summary>
		private void CancelCurrentProxyVerifyTask()
		{
			_proxyVerifyCancelSource?.CancelAndDispose();
			_proxyVerifyCancelSource = null;
		}

		/// <summary>
		/// Nothing is sent to the loop unless the proxy helper accepts all four working values; the
		/// pin setting is read from this view's toggle at that moment.
		/// </summary>
		private void OnProxySubmit(SettingsView view)
		{
			var allFieldsVerifySuccess = view.ProxyGroup.VerifyFields(_proxyDomain, _proxyPort, _proxyUsername, _proxyPassword, true);
			if (allFieldsVerifySuccess)
			{
				_disableCertPinning = view.Panel.CertificatePinToggle.IsOn;
				CancelCurrentProxyVerifyTask();
				_verifyProxyStream.OnNext(Unit.Default);
			}
		}

		/// <summary>
		/// Only user selections made while input is allowed are stored, both in the scene settings
		/// and in the saved settings file.
		/// </summary>
		private void OnLanguageDropdownValueChanged(DropdownSelectionChange args, SettingsView sourceView)
		{
			if (_allowInput && args.UserModified)
			{
				// The option's Tag holds the CultureInfo added for it in RegisterView.
				_preferredLanguage = (sourceView.Panel.LanguageDropdown.SelectedOption.Tag as CultureInfo).Name;
				_sceneSettings.LanguageInfo.UserPreferredLanguage = _preferredLanguage;
				_settingsHelper.GetSettings().LanguageInfo.UserPreferredLanguage = _preferredLanguage;
				_settingsHelper.SaveSettings();

				// If the name is not found the index stays 0, so the other views fall back to the
				// first culture in the list.
				var index = 0;
				for (var i = 0; i < _cultures.Count; i++)
				{
					if (_cultures[i].Name == _preferredLanguage)
					{
						index = i;
						break;
					}
				}

				foreach (var view in _activeViews)
				{
					if (view != sourceView)
					{
						view.Panel.LanguageDropdown.SelectedOption = view.Panel.LanguageDropdown.Options[index];
					}
				}
			}
		}

		/// <summary>
		/// Copies the working proxy values into the scene settings and persists them through the
		/// web service proxy.
		/// </summary>
		private void SaveProxySettings()
		{
			// A proxy address needs both parts; for example domain "proxy.local" with an empty
			// port stores an empty Url, while username, password and the pin flag are still
			// stored.
			if (string.IsNullOrEmpty(_proxyDomain) || string.IsNullOrEmpty(_proxyPort))
			{
				_sceneSettings.Proxy.Url = string.Empty;
			}
			else
			{
				_sceneSettings.Proxy.Url = _proxyDomain + ":" + _proxyPort;
			}

			_sceneSettings.Proxy.Username = _proxyUsername;
			_sceneSettings.Proxy.Password = _proxyPassword;
			_sceneSettings.Proxy.DisableCertPinning = _disableCertPinning;

			_jsonWebServiceProxy.SaveProxyDetails(_sceneSettings.Proxy.Url, _sceneSettings.Proxy.Username, _sceneSettings.Proxy.Password, _sceneSettings.Proxy.DisableCertPinning);
		}
	}
}
