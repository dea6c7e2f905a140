/*
 * Builds the settings panel under a given RectTransform, binds its tagged controls into a View,
 * and registers itself with a SettingsController. Construct must run before Show or Hide, because
 * Panel stays null until then; Zenject calls it after the constructor. Construct does the one-time
 * setup: password masking, language search, platform-dependent visibility and version text. It
 * then leaves the panel hidden. On each opening, Show(isOnline) enables or disables the server,
 * proxy and account controls, and Dispose unregisters from the controller and destroys the panel's
 * GameObject.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class SettingsView : DisposableCollectorBase
	{
		readonly SettingsController _controller;
		readonly RectTransform _rootTransform;
		readonly IUiFactory _uiFactory;
		public View Panel { get; private set; }

		public SettingsView(SettingsController controller, RectTransform rootTransform, IUiFactory uiFactory)
		{
			_controller = controller;
			_rootTransform = rootTransform;

			_uiFactory = uiFactory;
		}

		/// <summary>
		/// Runs after constructor injection, so the factory-supplied root and the UI factory are
		/// already set here.
		/// </summary>
		[Inject]
		public void Construct()
		{
			// The registry created here is used only inside this method to build the view and is
			// not kept.
			var uiRegistry = _uiFactory.Create(_rootTransform.transform);
			
			Panel = uiRegistry.CreateView<View>();
			Panel.Root.RectTransform.FillToParent();

			// Masks the proxy password as it is typed.
			Panel.ProxyPasswordField.ContentType = ModestTree.Dalrelor.Unity.InputField.ContentTypes.Password;
			// While the user types into the language dropdown, only items that
			// FilterDropdownItemsByLanguage accepts stay listed.
			Panel.LanguageDropdown.FilterFunction = FilterDropdownItemsByLanguage;

			// The auto-detect VR and VR mode settings stay visible only on standalone builds.
			if (!UnityPlatformHelper.IsStandalone)
			{
				Panel.AutoDetectVrPanel.gameObject.SetActive(false);
				Panel.VrModePanel.gameObject.SetActive(false);
			}

			// The info button is shown only on Android builds that are not Oculus Quest.
			Panel.InfoButton.gameObject.SetActive(UnityPlatformHelper.IsAndroid && !UnityPlatformHelper.IsOculusQuest);

			// The suite version line is left blank; only the app version line is filled.
			Panel.SuiteVersionText.Text = "";
			Panel.AppVersionText.Text = "App Version: " + BuildVersionHelper.GetBuildVersionInfo();

			// Starts hidden, so the panel appears only once Show is called.
			Hide();
			
			_controller.RegisterView(this);
		}

		public override void Dispose()
		{
			_controller.UnregisterView(this);

			// Casting the interface to UnityEngine.Object makes the null check use Unity's
			// equality, which also treats an already destroyed object as null. A Root that is not
			// a UnityEngine.Object casts to null and is skipped too.
			if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
				UnityEngine.Object.Destroy(Panel.Root.gameObject);

			base.Dispose();
		}

		/// <summary>
		/// Sets every control's state on each call, so reopening with a different isOnline value
		/// updates the whole panel. Server and proxy controls need isOnline and a non-WebGL build,
		/// while account deletion needs only isOnline. Example: with isOnline true on WebGL, the
		/// connect button is disabled and its text drops to 30% alpha, but the account deletion
		/// button stays enabled.
		/// </summary>
		public void Show(bool isOnline) 
		{
			Panel.Root.gameObject.SetActive(true);
			
			var connectToServerButtonText = Panel.ConnectToServerButton.GetComponentInChildren<IMgText>();
			var resetSavedUrlButtonText = Panel.ResetSavedUrlButton.GetComponentInChildren<IMgText>();
			var verifyProxyButtonText = Panel.VerifyProxyButton.GetComponentInChildren<IMgText>();
			var resetProxyButtonText = Panel.ResetProxyButton.GetComponentInChildren<IMgText>();
			var accountDeletionButtonTest = Panel.AccountDeletionButton.GetComponentInChildren<IMgText>();
			
			// Each text color follows the same condition as the matching button's interactable
			// flag below, so a disabled button also looks dimmed.
			connectToServerButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? View.NormalButtonColor : View.DisabledButtonColor;
			resetSavedUrlButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? View.NormalButtonColor : View.DisabledButtonColor;
			verifyProxyButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? View.NormalButtonColor : View.DisabledButtonColor;
			resetProxyButtonText.Color = isOnline && !UnityPlatformHelper.IsWebGL ? View.NormalButtonColor : View.DisabledButtonColor;
			accountDeletionButtonTest.Color = isOnline ? View.NormalButtonColor : View.DisabledButtonColor;
			
			Panel.ConnectToServerButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.ResetSavedUrlButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
			// Input fields get no color change, only their interactable flag.
			Panel.ServerNameField.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.ServerUrlField.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.ProxyDomainField.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
			Panel.ProxyPortField.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.ProxyUsernameField.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.ProxyPasswordField.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.VerifyProxyButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL; 
			Panel.ResetProxyButton.interactable = isOnline && !UnityPlatformHelper.IsWebGL;
			Panel.AccountDeletionButton.interactable = isOnline;
		}

		public void Hide()
		{
			Panel.Root.gameObject.SetActive(false);
		}

		/// <summary>
		/// Accepts an item only when its Tag is a CultureInfo whose Name or DisplayName contains
		/// the search text, ignoring case. Example: "DE" matches "de-DE" by name, while an item
		/// with any other kind of Tag never matches. An empty search string matches every
		/// CultureInfo item, because Contains returns true for "".
		/// </summary>
		bool FilterDropdownItemsByLanguage(string searchString, MgOptionData currentItem)
		{
			if (currentItem.Tag is System.Globalization.CultureInfo cultureInfo
			    && (cultureInfo.Name.Contains(searchString, StringComparison.OrdinalIgnoreCase)
			    || cultureInfo.DisplayName.Contains(searchString, StringComparison.OrdinalIgnoreCase)))
				return true;
			return false;
		}

		/// <summary>
		/// CreateView fills this class. Each UiTag names the UI element its property is bound to,
		/// and UiTagRoot marks the panel root.
		/// </summary>
		public class View
		{
			/// <summary>
			/// Both colors are static and mutable, so changing one affects every SettingsView.
			/// Normal is opaque light grey; Disabled is slightly darker at 30% alpha.
			/// </summary>
			public static Color NormalButtonColor = new Color(0.84f, 0.84f, 0.84f, 1.00f);
			public static Color DisabledButtonColor = new Color(0.8f, 0.8f, 0.8f, 0.30f);
			
			[UiTagRoot]
			public IMgControl Root { get; private set; }
			
			[UiTag("InfoButton")]
			public IMgButton InfoButton { get; private set; }
			
			[UiTag("ServerPanel")]
			public IMgControl ServerPanel { get; private set; }
			
			[UiTag("ServerNameField")]
			public IMgInputField ServerNameField { get; private set; }
			
			[UiTag("ServerUrlField")]
			public IMgInputField ServerUrlField { get; private set; }
			
			[UiTag("ServerButtonsPanel")]
			public IMgControl ServerButtonsPanel { get; private set; }

			[UiTag("ConnectToServerButton")]
			public IMgButton ConnectToServerButton { get; private set; }
			
			[UiTag("ResetSavedUrlButton")]
			public IMgButton ResetSavedUrlButton { get; private set; }

			[UiTag("ProxyPanel")]
			public IMgControl ProxyPanel { get; private set; }
			
			[UiTag("ProxyDomainField")]
			public IMgInputField ProxyDomainField { get; private set; }
			 
			[UiTag("ProxyPortField")]
			public IMgInputField ProxyPortField { get; private set; }
			
			[UiTag("ProxyUsernameField")]
			public IMgInputField ProxyUsernameField { get; private set; }

			[UiTag("ProxyPasswordField")]
			public IMgInputField ProxyPasswordField { get; private set; }
			
			[UiTag("VerifyProxyButton")]
			public IMgButton VerifyProxyButton { get; private set; }
			
			[UiTag("ResetProxyButton")]
			public IMgButton ResetProxyButton { get; private set; }

			[UiTag("AutoDetectVrPanel")]
			public IMgControl AutoDetectVrPanel { get; private set; }
			
			[UiTag("AutoDetectVrToggleButton")]
			public IMgButton AutoDetectVrToggleButton { get; private set; }
			
			[UiTag("AutoDetectVrToggleCheck")]
			public IMgControl AutoDetectVrToggleCheck { get; private set; }
			
			[UiTag("VrModePanel")]
			public IMgControl VrModePanel { get; private set; }
			
			[UiTag("VrToggleButton")]
			public IMgButton VrToggleButton { get; private set; }
			
			[UiTag("VrToggleCheck")]
			public IMgControl VrToggleCheck { get; private set; }

			[UiTag("DefaultLanguagePanel")]
			public IMgControl DefaultLanguagePanel { get; private set; }
			
			[UiTag("LanguageDropDown")]
			public IMgDropdown LanguageDropdown { get; private set; }

			[UiTag("AccountDeletionPanel")]
			public IMgControl AccountDeletionPanel { get; private set; }
			
			[UiTag("AccountDeletionButton")]
			public IMgButton AccountDeletionButton { get; private set; }
			
			[UiTag("SuiteVersionPanel")]
			public IMgControl SuiteVersionPanel { get; private set; }
			
			[UiTag("SuiteVersionText")]
			public IMgText SuiteVersionText { get; private set; }
			
			[UiTag("AppVersionPanel")]
			public IMgControl AppVersionPanel { get; private set; }
			
			[UiTag("AppVersionText")]
			public IMgText AppVersionText { get; private set; }

			[UiTag("LogButton")]
			public IMgButton LogButton { get; private set; }
		}

		/// <summary>
		/// Zenject factory: the RectTransform passed to Create becomes rootTransform, and the
		/// controller and UI factory come from the container.
		/// </summary>
		public class Factory : PlaceholderFactory<RectTransform, SettingsView>
		{
		}
	}
}
