/*
 * Builds the server selection panel under a given RectTransform, binds its tagged controls and
 * theme values into a View, and registers with a ServerSelectController. Construct runs after the
 * constructor via Zenject. It sets the logo, gives the advanced-field button its default colors,
 * shows the build version and leaves the panel hidden. Show only activates the panel. Hide also
 * clears the server URL, API and port fields, so their text is empty on the next Show unless
 * something else fills it. Dispose unregisters and destroys the panel GameObject.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ServerSelectView : DisposableCollectorBase
	{
		readonly ServerSelectController _controller;
		readonly RectTransform _rootTransform;
		IUiRegistry _uiRegistry;
		readonly IUiFactory _uiFactory;
		public View Panel { get; private set; }

		public ServerSelectView(ServerSelectController controller, RectTransform rootTransform, IUiFactory uiFactory)
		{
			_controller = controller;
			_rootTransform = rootTransform;

			_uiFactory = uiFactory;
		}

		[Inject]
		public void Construct()
		{
			_uiRegistry = _uiFactory.Create(_rootTransform.transform);

			Panel = _uiRegistry.CreateView<View>();
			Panel.Root.RectTransform.FillToParent();

			// The logo sprite is looked up in the registry by name, not through a UiTag property
			// on View.
			Panel.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");

			// Applies the default icon color and color block. View also holds Selected variants of
			// both, which Construct does not use.
			Panel.AdvancedFieldIcon.Color = Panel.DefaultIconColor;
			Panel.AdvancedFieldButton.colors = Panel.DefaultColorBlock;
			Panel.VersionInfo.Text = BuildVersionHelper.GetBuildVersionInfo();

			// Hide runs here as well, so the panel is hidden and its fields cleared before the
			// controller receives the view.
			Hide();
			_controller.RegisterView(this);
		}

		public override void Dispose()
		{
			_controller.UnregisterView(this);

			// The cast to UnityEngine.Object makes the check use Unity's equality, which also
			// treats a destroyed object as null. A Root of any other type is skipped.
			if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
				UnityEngine.Object.Destroy(Panel.Root.gameObject);

			base.Dispose();
		}

		/// <summary>
		/// Does not restore field text; whatever the last Hide cleared stays empty.
		/// </summary>
		public void Show() 
		{
			Panel.Root.gameObject.SetActive(true);
		}

		public void Hide()
		{
			Panel.Root.gameObject.SetActive(false);

			Panel.ServerUrlField.Text = string.Empty;
			Panel.ServerApiField.Text = string.Empty;
			Panel.ServerPortField.Text = string.Empty;
		}

		/// <summary>
		/// Besides controls, View reads sprites, colors and ColorBlocks from the UI by tag, so
		/// these theme values come from the UI rather than from code. Only the two ColorBlock
		/// properties have public setters.
		/// </summary>
		public class View
		{
			[UiTagRoot]
			public IMgControl Root { get; private set; }

			/// <summary>
			/// The property name differs from its tag, NoInternetSprite.
			/// </summary>
			[UiTag("NoInternetSprite")]
			public Sprite NoConnectionSprite { get; private set; }

			[UiTag("UnsecureConnectionSprite")]
			public Sprite UnsecureConnectionSprite { get; private set; }

			[UiTag("SecureConnectionSprite")]
			public Sprite SecureConnectionSprite { get; private set; }

			[UiTag("DefaultBorderColor")]
			public Color DefaultBorderColor { get; private set; }

			[UiTag("FocusedBorderColor")]
			public Color FocusedBorderColor { get; private set; }

			[UiTag("Status")]
			public IMgText Status { get; private set; }
				
			[UiTag("StatusDefaultColor")]
			public Color StatusDefaultColor { get; private set; }

			[UiTag("StatusErrorColor")]
			public Color StatusErrorColor { get; private set; }

			/// <summary>
			/// These tags use the plural "Options" while the property names use the singular.
			/// </summary>
			[UiTag("OptionsPosition1Panel")]
			public IMgControl OptionPosition1Panel { get; private set; }

			[UiTag("OptionsPosition2Panel")]
			public IMgControl OptionPosition2Panel { get; private set; }

			[UiTag("OptionsPanel")]
			public IMgControl OptionPanel { get; private set; }

			[UiTag("ServerUrlPanel")]
			public IMgControl ServerUrlPanel { get; private set; }

			[UiTag("ServerApiPanel")]
			public IMgControl ServerApiPanel { get; private set; }

			[UiTag("ServerPortPanel")]
			public IMgControl ServerPortPanel { get; private set; }

			[UiTag("ServerUrlField")]
			public IMgInputField ServerUrlField { get; private set; }

			[UiTag("ServerUrlBorder")]
			public IMgImage ServerUrlBorder { get; private set; }

			[UiTag("ServerStatusImage")]
			public IMgImage ServerStatusImage { get; private set; }

			[UiTag("ServerApiField")]
			public IMgInputField ServerApiField { get; private set; }

			[UiTag("ServerApiBorder")]
			public IMgImage ServerApiBorder { get; private set; }

			[UiTag("ServerPortField")]
			public IMgInputField ServerPortField { get; private set; }

			[UiTag("ServerPortBorder")]
			public IMgImage ServerPortBorder { get; private set; }
			
			/// <summary>
			/// The tags say ExpandField, while the properties say AdvancedField.
			/// </summary>
			[UiTag("ExpandFieldButton")]
			public IMgButton AdvancedFieldButton { get; private set; }

			[UiTag("ExpandFieldIcon")]
			public IMgImage AdvancedFieldIcon {get; private set; }
						
			[UiTag("ResetServerButton")]
			public IMgButton ResetServerButton { get; private set; }

			[UiTag("ContinueButton")]
			public IMgButton ContinueButton { get; private set; }

			[UiTag("ProxyButton")]
			public IMgButton ProxyButton { get; private set; }

			[UiTag("Logo")]
			public IMgImage Logo { get; private set; }
			
			[UiTag("VersionInfo")]
			public IMgText VersionInfo { get; private set; }

			[UiTag("DefaultIconColor")]
			public Color DefaultIconColor { get; private set; }
			
			[UiTag("SelectedIconColor")]
			public Color SelectedIconColor { get; private set; }

			[UiTag("DefaultColors")]
			public ColorBlock DefaultColorBlock { get; set; }
			
			[UiTag("SelectedColors")]
			public ColorBlock SelectedColorBlock { get; set; }
		}

		/// <summary>
		/// Zenject factory: the RectTransform passed to Create becomes rootTransform, and the
		/// controller and UI factory come from the container.
		/// </summary>
		public class Factory : PlaceholderFactory<RectTransform, ServerSelectView>
		{
		}
	}
}
