/*
 * Spawns the login screen prefab under the given parent and sets its starting look. It sets the
 * logo sprite, turns off the click blocker and both focus backgrounds, turns on the secondary
 * logo, and sets the password field's content type. It then starts hidden and registers with the
 * login controller. Dispose unregisters first and then destroys the spawned root; Show and Hide
 * need Construct to have run.
 */
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Frontend;
using ModestTree.Util;
using SecureInputField = ModestTree.Dalrelor.Unity.InputField;

namespace ModestTree.Mellevo.Explorer
{
    public class LoginView : DisposableCollectorBase
    {
        readonly LoginController _controller;
        readonly RectTransform _rootTransform;
	 	readonly IUiPrefabFactory _uiFactory;

        public LoginScreenView Panel { get; private set; }

        public LoginView(
            LoginController controller,
            RectTransform rootTransform,
		 	IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
			_uiFactory = uiFactory;
        }
	 
	 
        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<LoginScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();
            // The logo image takes the sprite that the prefab itself provides.
            Panel.Logo.Sprite = Panel.XplorerLogoSprite;
            // The click blocker and focus backgrounds start inactive here; this sets only their
            // initial state.
            Panel.Clickblocker.gameObject.SetActive(false);
            Panel.PasswordField.ContentType = SecureInputField.ContentTypes.Custom;
            Panel.UsernameBackgroundFocus.gameObject.SetActive(false);
            Panel.PasswordBackgroundFocus.gameObject.SetActive(false);
            Panel.FmodLogo.gameObject.SetActive(true);
            // Hide dereferences Panel, so it must come after the Spawn call above.
            this.Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // The guard lets Dispose run even if Construct never created the panel.
            if (Panel != null && Panel.Root != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public class Factory : PlaceholderFactory<RectTransform, LoginView>
        {
        }

        #region external calls

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }
        #endregion
    }
}
