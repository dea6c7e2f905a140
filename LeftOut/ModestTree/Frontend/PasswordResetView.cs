/*
 * Drives a password reset window. Construct builds its UI through a registry, optionally swaps in
 * a product logo, and routes the reset and return buttons into Rx subjects. It also recolours the
 * email field's border and background as the field gains and loses focus. Zenject runs the
 * constructor, which only stores dependencies, and then Construct, which must finish before the
 * tagged members are used. Presses are dropped until SetInteractableState(true) is called, because
 * the input flag starts false.
 */
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;
using System;

namespace ModestTree.Frontend
{
    public partial class PasswordResetView : WindowBase
    {
        readonly Subject _resetPassword = new Subject();
        readonly Subject _return = new Subject();
        readonly Subject _quit = new Subject();

        readonly IUiFactory _uiFactory;
        /// <summary>
        /// Optional Zenject binding with Id "ProductLogoUiKey". When it is null or empty, the logo
        /// keeps its existing sprite.
        /// </summary>
        readonly string _productLogoUiKey;
        IUiRegistry _uiRegistry;

        /// <summary>
        /// Defaults to false, unlike LoginView, so both buttons are ignored until the owner enables
        /// input.
        /// </summary>
        bool _allowInput;

        public class Factory : PlaceholderFactory<PasswordResetView> { }

        public IObservableRx<Unit> ResetPassword
        {
            get
            {
                return _resetPassword;
            }
        }
            
        public IObservableRx<Unit> Return
        {
            get
            {
                return _return;
            }
        }
            
        public IObservableRx<Unit> Quit
        {
            get
            {
                return _quit;
            }
        }

        public override RectTransform MainPanel
        {
            get { return Root.RectTransform; }
        }

        public PasswordResetView(IUiFactory uiFactory, [InjectOptional(Id = "ProductLogoUiKey")] string productLogoUiKey)
        {
            _uiFactory = uiFactory;
            _productLogoUiKey = productLogoUiKey;
        }

        [Inject]
        public void Construct()
        {
            _uiRegistry = _uiFactory.Create();
            _uiRegistry.PopulateView(this);

            Root.RectTransform.FillToParent();

            if (!string.IsNullOrEmpty(_productLogoUiKey))
            {
                // Looks the key up in the same registry that built the view, so the key must name
                // a Sprite that this registry can provide.
                this.Logo.Sprite = this._uiRegistry.Get<Sprite>(_productLogoUiKey);
            }

            ResetPasswordButton.Events
                .ControlPress
                .Subscribe(_ => this.ResetPasswordButtonPressed())
                .AddTo(this);

            ReturnButton.Events
                .ControlPress
                .Subscribe(_ => this.ReturnButtonPressed())
                .AddTo(this);

            // Focus gain and loss switch the email field between two colour pairs. The defaults
            // applied at the end of Construct make the field start in its unfocused look before
            // any focus event arrives.
            EmailField.Events
                .FocusGained.Subscribe(_=>this.OnEmailFieldGainedFocus())
                .AddTo(this);

            EmailField.Events
                .FocusLost.Subscribe(_=>this.OnEmailFieldLostFocus())
                .AddTo(this);

            this.EmailBorder.Color = DefaultBorderColor;
            this.EmailBg.Color = DefaultBgColor;
        }

        public override void Dispose()
        {
            // Also checks the game object itself before destroying it, then always calls the base
            // dispose.
            if (Root != null && Root.gameObject != null)
            {
                UnityEngine.Object.Destroy(Root.gameObject);
            }

            base.Dispose();
        }

        public void Show(bool show = true)
        {
            this.Root.gameObject.SetActive(show);
        }

        /// <summary>
        /// Disables the email field and both buttons, and also sets the flag that the press
        /// handlers check, so a press that still arrives is dropped.
        /// </summary>
        public void SetInteractableState(bool state)
        {
            _allowInput = state;

            EmailField.interactable = state;
            ResetPasswordButton.interactable = state;
            ReturnButton.interactable = state;
        }

        void ResetPasswordButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }

            _resetPassword.OnNext(Unit.Default);
        }

        void ReturnButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }
            _return.OnNext(Unit.Default);
        }

        void OnEmailFieldGainedFocus()
        {
            this.EmailBorder.Color = FocusedBorderColor;
            this.EmailBg.Color = FocusedBgColor;
        }

        void OnEmailFieldLostFocus()
        {
            this.EmailBorder.Color = DefaultBorderColor;
            this.EmailBg.Color = DefaultBgColor;
        }

    }
}
