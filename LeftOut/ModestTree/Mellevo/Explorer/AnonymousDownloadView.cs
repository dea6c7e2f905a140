/*
 * Builds the anonymous download screen from a UI prefab spawned and stretched under the given
 * root. Construct caches the text component inside the download button, blanks the status line,
 * hides the panel and registers the view with the controller. Show and Hide switch the panel and
 * the button's interactability together, and Hide also resets the status text and color. Dispose
 * unregisters the view and destroys the spawned root.
 */
using UnityEngine;
using ModestTree.Mellevo.Explorer;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using Zenject;
using ModestTree.Frontend;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousDownloadView : DisposableCollectorBase
    {
        readonly AnonymousDownloadController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;

        public AnonymousDownloadScreenView Panel { get; private set; }
        public IMgText ButtonText { get; private set; }

        public AnonymousDownloadView(
            AnonymousDownloadController controller,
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
            Panel = _uiFactory.Spawn<AnonymousDownloadScreenView>(_rootTransform.transform);

            Panel.Root.RectTransform.FillToParent();

            // This is the first text component found under the download button, exposed so its
            // label can be changed.
            ButtonText = Panel.DownloadButton.GetComponentInChildren<IMgText>();
            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;

            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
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
            // The download button is interactable only while the panel is shown; Hide turns it off
            // again.
            Panel.DownloadButton.interactable = true;
        }

        public void Hide()
        {
            // Hiding wipes any status message and its color, so the next Show starts with an empty
            // status line.
            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;
            Panel.Root.gameObject.SetActive(false);
            Panel.DownloadButton.interactable = false;
        }

        public class Factory : PlaceholderFactory<RectTransform, AnonymousDownloadView>
        {
        }
    }
}
