/*
 * Builds the password-reset screen by spawning its prefab under the given root and setting the
 * logo, the email field's default border and background colours, and the return button label. It
 * then hides the screen and registers with PasswordResetController. Dispose unregisters and
 * destroys the spawned prefab. Show clears the email field each time the screen appears.
 */
using ModestTree;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The controller gets this view in Construct and loses it in Dispose.
    /// </summary>
    public class PasswordResetView : DisposableCollectorBase
    {
        readonly PasswordResetController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;

        public PasswordResetScreenView Panel
        {
            get;
            private set;
        }

        public PasswordResetView(
            PasswordResetController controller, RectTransform rootTransform,
            IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// Runs after the constructor; hiding before RegisterView means the controller starts with
        /// a hidden screen.
        /// </summary>
        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<PasswordResetScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            Panel.Logo.Sprite = Panel.XplorerLogoSprite;

            Panel.EmailBorder.Color = Panel.DefaultBorderColor;
            Panel.EmailBg.Color = Panel.DefaultBgColor;

            Panel.ReturnButton.GetComponentInChildren<IMgText>().Text = "Return to Login Screen";

            Hide();
            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);
            // The check covers Construct never having run or the root already being gone; the
            // spawned prefab is destroyed here because this view created it.
            if (Panel != null && Panel.Root != null)
                GameObject.Destroy(Panel.Root.gameObject);
            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
            // Clearing on every Show keeps a previously typed address from reappearing.
            Panel.EmailField.Text = string.Empty;
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Zenject factory whose Create argument becomes the constructor's rootTransform.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, PasswordResetView>
        {
        }
    }
}
