/*
 * Shows a full-screen message panel with up to two optional action buttons and a Quit button that
 * closes the application. Every Show overload first calls ShowInternal, then sets the button
 * layout, then wires the action buttons. ShowInternal builds the view from the injected UI factory
 * the first time, applies an optional logo override, shows the product logos that the scene
 * settings select, sets the message and wires Quit. All button click subscriptions share one
 * dispose group, which is flushed on each Show and on Hide. Hide destroys the view, so the next
 * Show builds it again; Hide needs a Show before it because it reads the view.
 */
using System;
using ModestTree.Util;
using UniRx;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
	public class FeedbackScreen : DisposableCollectorBase
	{
		/// <summary>
		/// Controls only the two action buttons; the Quit button is wired in every layout.
		/// </summary>
		enum ButtonLayout
		{
			NoButton,
			OneButton,
			TwoButtons,
		}

		/// <summary>
		/// CreateView fills these properties, and each one is matched to an element of the created
		/// UI by its tag string.
		/// </summary>
		class View
		{
			[UiTagRoot]
			public MgMonoControl Root
			{
				get;
				private set;
			}

			[UiTag("btn_ButtonQuit")]
			public MgButton ButtonQuit
			{
				get;
				private set;
			}

			[UiTag("btn_ButtonOne")]
			public MgButton Button1
			{
				get;
				private set;
			}

			[UiTag("btn_ButtonTwo")]
			public MgButton Button2
			{
				get;
				private set;
			}

			[UiTag("txt_ButtonQuit")]
			public MgText ButtonQuitText
			{
				get;
				private set;
			}

			[UiTag("txt_ButtonOne")]
			public MgText Button1Text
			{
				get;
				private set;
			}

			[UiTag("txt_ButtonTwo")]
			public MgText Button2Text
			{
				get;
				private set;
			}

			[UiTag("txt_Message")]
			public MgText Message
			{
				get;
				private set;
			}

			[UiTag("img_Designer")]
			public MgImage DesignerLogo
			{
				get;
				private set;
			}

			[UiTag("img_Editor")]
			public MgImage EditorLogo
			{
				get;
				private set;
			}

			[UiTag("img_Xplorer")]
			public MgImage XplorerLogo
			{
				get;
				private set;
			}
		}

		/// <summary>
		/// Null before the first Show and after Hide; ShowInternal builds a new view only when this
		/// is null.
		/// </summary>
		View _view;
		readonly IUiFactory _uiFactory;
		/// <summary>
		/// Optional and may be null; when set, it replaces both the Xplorer and Editor logo
		/// sprites. The Designer logo is never changed.
		/// </summary>
		readonly Sprite _logoOverride;
		/// <summary>
		/// Holds the click subscriptions of every button for the current Show, so that one Flush
		/// drops all stale callbacks at once.
		/// </summary>
		readonly DisposeGroup _disposeGroup = new DisposeGroup();

		public FeedbackScreen(
			IUiFactory uiFactory,
			[InjectOptional(Id = "LogoOverride")] Sprite logoOverride)
		{
			_uiFactory = uiFactory;
			_logoOverride = logoOverride;
		}

		/// <summary>
		/// Hides both action buttons, which leaves only Quit.
		/// </summary>
		public void Show(RectTransform root, string message)
		{
			ShowInternal(root, message);
			SetButtonLayout(ButtonLayout.NoButton);
		}

		/// <summary>
		/// Uses the four-argument SetButton, so the button is always interactable.
		/// </summary>
		public void Show(RectTransform root, string message, string buttonText, Action callback)
		{
			ShowInternal(root, message);
			SetButtonLayout(ButtonLayout.OneButton);

			SetButton(_view.Button1Text, buttonText, _view.Button1, callback);
		}

		public void Show(RectTransform root, string message, string buttonText, Action callback, bool interactable)
		{
			ShowInternal(root, message);
			SetButtonLayout(ButtonLayout.OneButton);

			SetButton(_view.Button1Text, buttonText, _view.Button1, callback, interactable);
		}

		/// <summary>
		/// Both buttons are interactable; a null callback only consumes the click.
		/// </summary>
		public void Show(
			RectTransform root, string message, string button1Text, Action callback1, string button2Text, Action callback2)
		{
			ShowInternal(root, message);
			SetButtonLayout(ButtonLayout.TwoButtons);

			SetButton(_view.Button1Text, button1Text, _view.Button1, callback1);
			SetButton(_view.Button2Text, button2Text, _view.Button2, callback2);
		}

		public void Show(
			RectTransform root, string message, string button1Text, Action callback1, bool interactable1,
			string button2Text, Action callback2, bool interactable2)
		{
			ShowInternal(root, message);
			SetButtonLayout(ButtonLayout.TwoButtons);

			SetButton(_view.Button1Text, button1Text, _view.Button1, callback1, interactable1);
			SetButton(_view.Button2Text, button2Text, _view.Button2, callback2, interactable2);
		}

		/// <summary>
		/// The flush runs first so that no callback can fire from a button that is being destroyed.
		/// Unity's Destroy is deferred to the end of the frame, so SetActive(false) hides the panel
		/// at once.
		/// </summary>
		public void Hide()
		{
			_disposeGroup.Flush();

			_view.Root.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(_view.Root.gameObject);
			_view = null;
		}

		void SetButton(MgText text, string buttonText, MgButton button, Action callBack)
		{
			SetButton(text, buttonText, button, callBack, true);
		}

		/// <summary>
		/// Activates the button again even if the layout already did, so it shows whatever layout
		/// ran before. The subscription goes into _disposeGroup and is removed by the next Flush.
		/// </summary>
		void SetButton(MgText text, string buttonText, MgButton button, Action callBack, bool interactable)
		{
			button.gameObject.SetActive(true);
			button.interactable = interactable;
			text.text = buttonText;
			button.MouseClickStream
				.Subscribe(args => OnConfirmClicked(args, callBack))
				.AddTo(_disposeGroup);
		}

		/// <summary>
		/// Marks the click as used so that other handlers of the same click see IsUsed and skip it,
		/// and returns early if another handler used it first. A null callback still consumes the
		/// click.
		/// </summary>
		void OnConfirmClicked(MgMouseClickArgs args, Action callBack)
		{
			if (!args.IsUsed)
			{
				args.Use();

				if (callBack != null)
				{
					callBack();
				}
			}
		}

		/// <summary>
		/// Must run after ShowInternal, because it reads _view.
		/// </summary>
		void SetButtonLayout(ButtonLayout layout)
		{
			switch (layout)
			{
				case ButtonLayout.NoButton:
				{
					_view.Button1.gameObject.SetActive(false);
					_view.Button2.gameObject.SetActive(false);
					break;
				}
				case ButtonLayout.OneButton:
				{
					_view.Button1.gameObject.SetActive(true);
					_view.Button2.gameObject.SetActive(false);

					_view.Button1.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0f);

					// Places Quit below Button1 at 1.2 times the button's height. For example, if
					// Button1 is at y 300 and is 50 high, then y = 300 - 60 = 240.
					float y = _view.Button1.RectTransform.position.y - (_view.Button1.RectTransform.rect.height * 1.2f);
					_view.ButtonQuit.RectTransform.SetRect(VertAnchor.Center, VertEdge.Bottom, y);

					break;
				}
				case ButtonLayout.TwoButtons:
				{
					_view.Button1.gameObject.SetActive(true);
					_view.Button2.gameObject.SetActive(true);

					// Both buttons are offset by a sixth of the root width; for a root 1200 wide
					// that is 200. Quit is not moved here or in NoButton, so it keeps the position
					// it last had.
					_view.Button1.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Left, _view.Root.RectTransform.rect.width / 6f);
					_view.Button2.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, _view.Root.RectTransform.rect.width / 6f);
					break;
				}
			}
		}

		/// <summary>
		/// The root argument is used only when the view is built. A later Show with a different
		/// root keeps the existing parent.
		/// </summary>
		void ShowInternal(RectTransform root, string message)
		{
			// Repeated Show calls reuse the existing view and only update logos, message and
			// buttons; the earlier button subscriptions are flushed first, so a button keeps only
			// its latest callback.
			_disposeGroup.Flush();

			if (_view == null)
			{
				_view = _uiFactory.Create(root).CreateView<View>();
				_view.Root.RectTransform.FillToParent();

				// Keeps the aspect ratio, pivots at the bottom centre and re-centres each logo
				// horizontally at its current width (sizeDelta.x), so a sprite of a different
				// shape stays anchored at the bottom.
				if (_logoOverride != null)
				{
					_view.XplorerLogo.preserveAspect = true;
					_view.EditorLogo.preserveAspect = true;

					_view.XplorerLogo.sprite = _logoOverride;
					_view.EditorLogo.sprite = _logoOverride;

					_view.XplorerLogo.RectTransform.pivot = new Vector2(0.5f, 0.0f);
					_view.EditorLogo.RectTransform.pivot = new Vector2(0.5f, 0.0f);
	
					_view.XplorerLogo.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0f, _view.XplorerLogo.RectTransform.sizeDelta.x);
					_view.EditorLogo.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0f, _view.EditorLogo.RectTransform.sizeDelta.x);
				}
			}

			// The quit button is wired on every call, since the flush above drops its subscription
			// too.
			SetButton(_view.ButtonQuitText, "Quit", _view.ButtonQuit, () => Exit());

			// Each flag switches its own logo, so none, one or several logos may show. The root is
			// activated last, after its contents are set.
			ProductSceneSettings settings = ProductSceneSettings.GetSceneSettings();
			_view.DesignerLogo.gameObject.SetActive(settings.IsDesigner);
			_view.EditorLogo.gameObject.SetActive(settings.IsTalsalio);
			_view.XplorerLogo.gameObject.SetActive(settings.IsXplorer);
			_view.Message.text = message;
			_view.Root.gameObject.SetActive(true);
		}

		/// <summary>
		/// Application.Quit is ignored in the Unity editor and only ends a built player.
		/// </summary>
		void Exit()
		{
#pragma warning disable 618
			Application.Quit();
#pragma warning restore 618
		}
	}
}
