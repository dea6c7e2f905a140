/*
 * Shows a message screen with a Quit button and up to two extra buttons. The view is built lazily
 * from the UI factory and reused across Show calls until Hide destroys it. Every Show overload
 * first calls ShowInternal, which drops earlier button subscriptions, makes sure the view exists,
 * wires Quit and refreshes logos and text. After that, SetButtonLayout moves buttons into slots
 * and SetButton wires the caller's callbacks. Quit fires an ApplicationWantsToQuitSignal, and the
 * handler that Initialize subscribes answers it by calling ActualQuit; Dispose removes that
 * handler.
 */
using System;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class FeedbackScreen : DisposableCollectorBase, IInitializable
    {
        /// <summary>
        /// Counts only the extra buttons. Quit is placed in every layout, so one, two or three
        /// buttons end up visible.
        /// </summary>
        enum ButtonLayout
        {
            NoButton,
            OneButton,
            TwoButtons
        }

        readonly IUiFactory _uiFactory;

        /// <summary>
        /// Holds the button press subscriptions of the current Show; ShowInternal and Hide flush
        /// it.
        /// </summary>
        readonly DisposeGroup _disposeGroup = new DisposeGroup();
        /// <summary>
        /// Optional. When set, it replaces the sprite of four of the logos, but only while the view
        /// is first being built.
        /// </summary>
        readonly Sprite _logoOverride;
        readonly SignalBus _signalBus;
        readonly ApplicationQuitOverrideHandler _applicationQuitOverrideHandler;
        readonly ProductSceneSettings _sceneSettings;

        /// <summary>
        /// Null before the first Show and after Hide. SetButtonLayout, SetButton and Hide use it
        /// without a check, so they need a view from an earlier Show.
        /// </summary>
        View _view = null;

        public FeedbackScreen(
            IUiFactory uiFactory, [InjectOptional(Id = "LogoOverride")] Sprite logoOverride, 
            SignalBus signalBus, ApplicationQuitOverrideHandler applicationQuitOverrideHandler,
            ProductSceneSettings sceneSettings)
        {
            _uiFactory = uiFactory;
            _logoOverride = logoOverride;
            _signalBus = signalBus;
            _applicationQuitOverrideHandler = applicationQuitOverrideHandler;
            _sceneSettings = sceneSettings;
        }

        public void Show(RectTransform root, string message)
        {
            // ShowInternal must run first, because it creates the view that SetButtonLayout and
            // SetButton use.
            ShowInternal(root, message);
            // Leaves Quit as the only button, placed in the middle slot of the three-slot layout.
            SetButtonLayout(ButtonLayout.NoButton);
        }

        public void Show(RectTransform root, string message, string buttonText, Action callback)
        {
            ShowInternal(root, message);
            SetButtonLayout(ButtonLayout.OneButton);
            // The callback may be null, in which case OnConfirmClicked ignores the press.
            SetButton(_view.Button1Text, buttonText, _view.Button1, callback);
        }

        public void Show(RectTransform root, string message, string buttonText, Action callback, bool interactable)
        {
            ShowInternal(root, message);
            SetButtonLayout(ButtonLayout.OneButton);
            // The same as the overload above, but the caller decides whether the button is
            // interactable.
            SetButton(_view.Button1Text, buttonText, _view.Button1, callback, interactable);
        }

        public void Show(
            RectTransform root, string message, 
            string button1Text, Action callback1,
            string button2Text, Action callback2)
        {
            ShowInternal(root, message);
            // Button1 goes to the top slot, Button2 to the middle slot and Quit to the bottom
            // slot.
            SetButtonLayout(ButtonLayout.TwoButtons);
            SetButton(_view.Button1Text, button1Text, _view.Button1, callback1);
            SetButton(_view.Button2Text, button2Text, _view.Button2, callback2);
        }

        public void Show(
            RectTransform root, string message,
            string button1Text, Action callback1, bool interactable1,
            string button2Text, Action callback2, bool interactable2)
        {
            ShowInternal(root, message);
            SetButtonLayout(ButtonLayout.TwoButtons);
            SetButton(_view.Button1Text, button1Text, _view.Button1, callback1, interactable1);
            SetButton(_view.Button2Text, button2Text, _view.Button2, callback2, interactable2);
        }

        public void Hide()
        {
            // Flushing first stops presses from reaching callbacks while the object waits to be
            // destroyed.
            _disposeGroup.Flush();
            // Deactivating hides it at once, because Unity's Destroy takes effect only after the
            // current frame's update.
            _view.Root.gameObject.SetActive(false);
            GameObject.Destroy(_view.Root.gameObject);
            // Clearing the reference makes the next ShowInternal build a new view.
            _view = null;
        }

        void SetButton(IMgText text, string buttonText, IMgButton button, Action callBack)
        {
            // Leaves the button interactable.
            SetButton(text, buttonText, button, callBack, true);
        }

        /// <summary>
        /// Each call adds a new subscription to the button; ShowInternal flushes the earlier ones,
        /// so a press runs only the callback of the latest Show.
        /// </summary>
        void SetButton(IMgText text, string buttonText, IMgButton button, Action callBack, bool interactable)
        {
            // For Quit this is the only place it is activated; SetButtonLayout toggles only
            // Button1 and Button2.
            button.gameObject.SetActive(true);
            button.interactable = interactable;

            text.Text = buttonText;

            button.Events.ControlPress
                .Subscribe(_ => OnConfirmClicked(callBack))
                .AddTo(_disposeGroup);
        }

        void OnConfirmClicked(Action callBack)
        {
            // A null callback is allowed, and the press then does nothing.
            if (callBack != null)
            {
                callBack();
            }
        }

        void SetButtonLayout(ButtonLayout layout)
        {
            // Each SetParent is followed by FillToParent, so the button takes the size of its new
            // slot.
            switch (layout)
            {
                case ButtonLayout.NoButton:
                {
                    _view.Button1.gameObject.SetActive(false);
                    _view.Button2.gameObject.SetActive(false);
                    // With no extra buttons, Quit takes the middle slot of the three-slot layout.
                    _view.ButtonQuit.RectTransform.SetParent(_view.ThreeButtonMiddleParent.RectTransform);
                    _view.ButtonQuit.RectTransform.FillToParent();
                    break;
                }
                case ButtonLayout.OneButton:
                {
                    _view.Button1.gameObject.SetActive(true);
                    _view.Button2.gameObject.SetActive(false);
                    // The one-button layout uses the two-slot parents: Button1 on top and Quit
                    // below it.
                    _view.Button1.RectTransform.SetParent(_view.TwoButtonTopParent.RectTransform);
                    _view.Button1.RectTransform.FillToParent();
                    _view.ButtonQuit.RectTransform.SetParent(_view.TwoButtonBottomParent.RectTransform);
                    _view.ButtonQuit.RectTransform.FillToParent();
                    break;
                }
                case ButtonLayout.TwoButtons:
                {
                    _view.Button1.gameObject.SetActive(true);
                    _view.Button2.gameObject.SetActive(true);
                    _view.Button1.RectTransform.SetParent(_view.ThreeButtonTopParent.RectTransform);
                    _view.Button1.RectTransform.FillToParent();
                    _view.Button2.RectTransform.SetParent(_view.ThreeButtonMiddleParent.RectTransform);
                    _view.Button2.RectTransform.FillToParent();
                    _view.ButtonQuit.RectTransform.SetParent(_view.ThreeButtonBottomParent.RectTransform);
                    _view.ButtonQuit.RectTransform.FillToParent();
                    break;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Button handlers, logo visibility, message and activation are set on every call, while
        /// view creation and logo override run only when no view exists.
        /// </summary>
        void ShowInternal(RectTransform root, string message)
        {
            _disposeGroup.Flush();

            if (_view == null)
            {
                // Built under the root passed to the first Show. Later calls reuse it and ignore
                // their own root until Hide clears it.
                _view = _uiFactory.Create(root).CreateView<View>();
                _view.Root.RectTransform.FillToParent();

                // DesignerLogo is left out of the override and keeps its own sprite.
                if (_logoOverride != null)
                {
                    _view.XplorerLogo.PreserveAspect = true;
                    _view.EditorLogo.PreserveAspect = true;
                    _view.BarcLogo.PreserveAspect = true;
                    _view.TechCompanionLogo.PreserveAspect = true;
                    _view.XplorerLogo.Sprite = _logoOverride;
                    _view.EditorLogo.Sprite = _logoOverride;
                    _view.BarcLogo.Sprite = _logoOverride;
                    _view.TechCompanionLogo.Sprite = _logoOverride;

                    // Each logo gets a bottom-centre pivot, and SetRect is then called with its
                    // current sizeDelta.x as the width argument.
                    _view.XplorerLogo.RectTransform.pivot = new Vector2(0.5f, 0);
                    _view.EditorLogo.RectTransform.pivot = new Vector2(0.5f, 0);
                    _view.BarcLogo.RectTransform.pivot = new Vector2(0.5f, 0);
                    _view.TechCompanionLogo.RectTransform.pivot = new Vector2(0.5f, 0);

                    _view.XplorerLogo.RectTransform.SetRect(
                        HorzAnchor.Right, HorzEdge.Right, 0, _view.XplorerLogo.RectTransform.sizeDelta.x);
                    _view.EditorLogo.RectTransform.SetRect(
                        HorzAnchor.Right, HorzEdge.Right, 0, _view.EditorLogo.RectTransform.sizeDelta.x);
                    _view.BarcLogo.RectTransform.SetRect(
                        HorzAnchor.Right, HorzEdge.Right, 0, _view.BarcLogo.RectTransform.sizeDelta.x);
                    _view.TechCompanionLogo.RectTransform.SetRect(
                        HorzAnchor.Right, HorzEdge.Right, 0, _view.TechCompanionLogo.RectTransform.sizeDelta.x);
                }
            }

            // Quit is wired again on each call because the flush above removed its previous
            // subscription.
            SetButton(_view.ButtonQuitText, "Quit", _view.ButtonQuit, Exit);

            // Each logo follows its own settings flag, separately from the others.
            _view.DesignerLogo.gameObject.SetActive(_sceneSettings.IsDesigner);
            _view.EditorLogo.gameObject.SetActive(_sceneSettings.IsTalsalio);
            _view.XplorerLogo.gameObject.SetActive(_sceneSettings.IsXplorer);
            _view.BarcLogo.gameObject.SetActive(_sceneSettings.IsBarc);
            _view.TechCompanionLogo.gameObject.SetActive(_sceneSettings.IsTechCompanion);

            _view.Message.Text = message;

            // Turns the root on whether the view is new or reused.
            _view.Root.gameObject.SetActive(true);
        }

        void Exit()
        {
            // Goes through the signal bus rather than quitting directly, so every subscriber to
            // ApplicationWantsToQuitSignal receives it.
            _signalBus.Fire(new ApplicationWantsToQuitSignal());
        }

        void ShutdownApplication()
        {
            _applicationQuitOverrideHandler.ActualQuit();
        }

        public void Initialize()
        {
            // Until this runs, a Quit press fires the signal, but this class has no handler for it
            // yet.
            _signalBus.Subscribe<ApplicationWantsToQuitSignal>(ShutdownApplication);
        }

        public override void Dispose()
        {
            // Removes the handler added in Initialize, then lets the base class dispose of what it
            // collected.
            _signalBus.Unsubscribe<ApplicationWantsToQuitSignal>(ShutdownApplication);

            base.Dispose();
        }

        /// <summary>
        /// Typed handles to the created UI, each property marked with the tag of its element.
        /// ShowInternal gets an instance through CreateView, and the private setters keep the rest
        /// of the screen from reassigning them.
        /// </summary>
        class View
        {
            [UiTagRoot]
            public IMgControl Root
            {
                get;
                private set;
            }

            /// <summary>
            /// The two-slot parents serve OneButton. The three-slot parents serve TwoButtons, and
            /// NoButton also uses the middle one for Quit.
            /// </summary>
            [UiTag("TwoButtonTopParent")]
            public IMgControl TwoButtonTopParent
            {
                get;
                private set;
            }

            [UiTag("TwoButtonBottomParent")]
            public IMgControl TwoButtonBottomParent
            {
                get;
                private set;
            }

            [UiTag("ThreeButtonTopParent")]
            public IMgControl ThreeButtonTopParent
            {
                get;
                private set;
            }

            [UiTag("ThreeButtonMiddleParent")]
            public IMgControl ThreeButtonMiddleParent
            {
                get;
                private set;
            }

            [UiTag("ThreeButtonBottomParent")]
            public IMgControl ThreeButtonBottomParent
            {
                get;
                private set;
            }

            [UiTag("btn_ButtonQuit")]
            public IMgButton ButtonQuit
            {
                get;
                private set;
            }

            [UiTag("btn_ButtonOne")]
            public IMgButton Button1
            {
                get;
                private set;
            }

            [UiTag("btn_ButtonTwo")]
            public IMgButton Button2
            {
                get;
                private set;
            }

            [UiTag("txt_ButtonQuit")]
            public IMgText ButtonQuitText
            {
                get;
                private set;
            }

            [UiTag("txt_ButtonOne")]
            public IMgText Button1Text
            {
                get;
                private set;
            }

            [UiTag("txt_ButtonTwo")]
            public IMgText Button2Text
            {
                get;
                private set;
            }

            [UiTag("txt_Message")]
            public IMgText Message
            {
                get;
                private set;
            }

            [UiTag("img_Designer")]
            public IMgImage DesignerLogo
            {
                get;
                private set;
            }

            [UiTag("img_Editor")]
            public IMgImage EditorLogo
            {
                get;
                private set;
            }

            [UiTag("img_Xplorer")]
            public IMgImage XplorerLogo
            {
                get;
                private set;
            }

            [UiTag("img_Barc")]
            public IMgImage BarcLogo
            {
                get;
                private set;
            }

            [UiTag("img_TechCompanion")]
            public IMgImage TechCompanionLogo
            {
                get;
                private set;
            }
        }
    }
}
