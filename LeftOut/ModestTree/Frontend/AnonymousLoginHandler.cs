/*
 * Builds a login panel from a UI registry and turns user actions into Subject events that the
 * owner reacts to. The login button and a username submit both raise AttemptLoginSubject; the
 * login-account button raises LoginButtonSubject. Only the login button checks _allowInput; the
 * submit stream calls AttemptLogin directly. Show and Hide toggle interactivity together with
 * visibility. Subscriptions are added to this object, so base.Dispose ends them after the view is
 * destroyed.
 */
using System;
using UniRx;
using UniRx.Triggers;
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;
using ModestTree;
using ModestTree.Mellevo;

namespace ModestTree.Frontend
{
    public class AnonymousLoginHandler : DisposableCollectorBase
    {
        View _view;
        /// <summary>
        /// Stays false until Show or SetInteractableState(true) runs, so login-button presses are
        /// ignored before that.
        /// </summary>
        bool _allowInput = false;
        IUiFactory _factory;
        /// <summary>
        /// Injected optionally by the id "ProductLogoUiKey"; it is used to look up the logo sprite
        /// in Construct.
        /// </summary>
        string _logoUiKey;
        IUiRegistry _uiRegistry;

        AsyncProcessor _asyncProcessor;

        public class View
        {
            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("Status")]
            public IMgText Status { get; private set; }

            /// <summary>
            /// Both status colors are read from UI tags, so SetStatusText needs no hard-coded
            /// colors.
            /// </summary>
            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor { get; private set; }

            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor { get; private set; }

            [UiTag("Logo")]
            public IMgImage Logo { get; private set; }

            [UiTag("Username")]
            public IMgInputField UsernameField { get; private set; }

            [UiTag("LoginButton")]
            public IMgButton LoginButton { get; private set; }

            [UiTag("LoginAccountButton")]
            public IMgButton LoginAccountButton { get; private set; }
        }

        public class Factory : PlaceholderFactory<RectTransform, AnonymousLoginHandler>
        {
        }

        public string UserName
        {
            get { return _view.UsernameField.Text; }
            set { _view.UsernameField.Text = value; }
        }

        /// <summary>
        /// AttemptLoginSubject fires for a login attempt, and LoginButtonSubject fires for the
        /// login-account button.
        /// </summary>
        public readonly Subject AttemptLoginSubject = new Subject();
        public readonly Subject LoginButtonSubject = new Subject();

        public AnonymousLoginHandler(
            IUiFactory uiFactory,
            [InjectOptional(Id="ProductLogoUiKey")]string logoUiKey,
            AsyncProcessor asyncProcessor)
        {
            _factory = uiFactory;
            _logoUiKey = logoUiKey;
            _asyncProcessor = asyncProcessor;
        }

        [Inject]
        public void Construct(RectTransform root)
        {
            _uiRegistry = _factory.Create(root.transform);
            _view = _uiRegistry.CreateView<View>();

            _view.Root.RectTransform.FillToParent();
            _view.Logo.Sprite = _uiRegistry.Get<Sprite>(_logoUiKey);

            // Clearing the status text also resets its color to the default color.
            SetStatusText("");

            _view.LoginButton.Events.ControlPress.Subscribe(_ =>
                LoginButtonPressed()).AddTo(this);

            _view.LoginAccountButton.Events.ControlPress.Subscribe(_ =>
                LoginAccountButtonPressed()).AddTo(this);

            _view.UsernameField.SubmitStream.Subscribe(_ =>
                AttemptLogin()).AddTo(this);
        }

        void LoginAccountButtonPressed()
        {
            LoginButtonSubject.OnNext(Unit.Default);
        }

        public void Show()
        {
            SetInteractableState(true);
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            // Input is turned off before the panel is hidden, and the status text is cleared so it
            // does not show again on the next Show.
            SetInteractableState(false);
            SetStatusText("");
            _view.Root.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            if (_view != null && _view.Root != null)
            {
                GameObject.Destroy(_view.Root.gameObject);
            }

            base.Dispose ();
        }

        public void ResetFields()
        {
            SetStatusText("");
            UserName = "";
        }

        public void SetStatusText(string text, bool isError = false)
        {
            _view.Status.Text = text;
            // The color is set on every call, so a later non-error message replaces a red error
            // color.
            _view.Status.Color = isError ? _view.StatusErrorColor : _view.StatusDefaultColor;
        }

        void LoginButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            AttemptLogin();
        }

        public void AttemptLogin()
        {
            AttemptLoginSubject.OnNext(Unit.Default);
        }

        public void SetInteractableState(bool state)
        {
            // The flag and the three controls change together, keeping the login-button gate in
            // step with what the user can press.
            _allowInput = state;

            _view.LoginButton.interactable = state;
            _view.UsernameField.interactable = state;
            _view.LoginAccountButton.interactable = state;
        }
    }
}
