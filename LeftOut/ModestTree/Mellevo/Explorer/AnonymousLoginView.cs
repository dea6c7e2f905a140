/*
 * Builds a login screen inside a given root: Construct spawns the panel, stretches it, sets the
 * logo, clears the status text to its default colour, hides it and registers with the controller.
 * Dispose unregisters and destroys the panel.
 */
using ModestTree.Frontend;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousLoginView : DisposableCollectorBase
    {
        private readonly AnonymousLoginController _controller;
        private readonly RectTransform _rootTransform;
        private readonly IUiPrefabFactory _uiFactory;

        public AnonymousLoginView(
            AnonymousLoginController controller,
            RectTransform rootTransform,
            IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        public AnonymousLoginScreenView Panel { get; private set; }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<AnonymousLoginScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            // Status starts empty in its default colour, the same state ResetFields restores.
            Panel.Logo.Sprite = Panel.XplorerLogoSprite;
            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;

            // Hidden before registering, so the controller first sees an inactive panel.
            Hide();
            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            // Unregisters before destroying the panel.
            _controller.UnregisterView(this);

            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Clears the status and username field and restores the default status colour.
        /// </summary>
        public void ResetFields()
        {
            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;
            Panel.UsernameField.Text = string.Empty;
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument is the parent the panel spawns under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AnonymousLoginView>
        {
        }
    }
}
