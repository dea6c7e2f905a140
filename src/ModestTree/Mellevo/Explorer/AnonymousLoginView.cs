/*
 * Builds a guest sign-in panel under a given RectTransform and hands it to its controller.
 * Construct keeps the UI registry the factory returns, using it both to create the panel and to
 * look up the logo sprite by name. It then clears the status line, hides the panel and registers
 * with the controller. Show and Hide only toggle visibility and keep the username and status text.
 * ResetFields clears them, and ConfigureForEmailOnly joins showing with that reset.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLoginView : DisposableCollectorBase
    {
        private readonly AnonymousLoginController _controller;
        private readonly RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;
        /// <summary>
        /// This is the registry created for this root; besides building View, it serves named
        /// assets.
        /// </summary>
        private IUiRegistry _uiRegistry;

        public AnonymousLoginView(
            AnonymousLoginController controller,
            RectTransform rootTransform,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        public View Panel { get; private set; }

        [Inject]
        public void Construct()
        {
            _uiRegistry = _uiFactory.Create(_rootTransform.transform);
            Panel = _uiRegistry.CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            // The logo sprite is looked up by name in the registry, so a missing entry shows up
            // here.
            Panel.Logo.Sprite = _uiRegistry.Get<Sprite>("XplorerLogo");

            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;

            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            // The controller drops this view before its panel is destroyed.
            _controller.UnregisterView(this);

            // Casting to UnityEngine.Object brings in Unity's overloaded null check, which treats
            // an already destroyed root as null and so skips a second Destroy.
            if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            // Unlike ResetFields, hiding keeps the typed username and the status, so they appear
            // again on the next Show.
            Panel.Root.gameObject.SetActive(false);
        }

        public void ResetFields()
        {
            Panel.Status.Text = string.Empty;
            // The colour goes back to the default so that a status shown in another colour does
            // not carry over.
            Panel.Status.Color = Panel.StatusDefaultColor;

            Panel.UsernameField.Text = string.Empty;
        }

        /// <summary>
        /// Readies the guest form, where a guest gives only an e-mail address: shown and emptied.
        /// </summary>
        public void ConfigureForEmailOnly()
        {
            Show();
            ResetFields();
        }

        public class View
        {
            [UiTagRoot]
            public IMgControl Root {
                get;
                private set;
            }
            
            [UiTag("Status")]
            public IMgText Status {
                get;
                private set;
            }

            [UiTag("StatusDefaultColor")]
            public Color StatusDefaultColor {
                get;
                private set;
            }
            
            [UiTag("StatusErrorColor")]
            public Color StatusErrorColor {
                get;
                private set;
            }
            
            [UiTag("Logo")]
            public IMgImage Logo {
                get;
                private set;
            }

            [UiTag("Username")]
            public IMgInputField UsernameField {
                get;
                private set;
            }

            [UiTag("LoginButton")]
            public IMgButton LoginButton {
                get;
                private set;
            }

            [UiTag("LoginAccountButton")]
            public IMgButton LoginAccountButton {
                get;
                private set;
            }
        }

        /// <summary>
        /// Create(rect) builds a view whose rootTransform is rect, and Construct then runs on it.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AnonymousLoginView>
        {
        }
    }
}
