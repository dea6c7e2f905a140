/*
 * Builds a full-screen server selection panel under the given root transform, starts it hidden,
 * and registers itself with a ServerSelectController. Construct runs through injection after the
 * constructor and must finish before Show or Hide, since both use Panel. Dispose unregisters from
 * the controller, destroys the spawned panel object and then disposes the base collector.
 */
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;
using ModestTree.Dalrelor.Unity;
using ModestTree.Mellevo;
using ModestTree.UiPrefabs.ExplorerPlayer;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ServerSelectView : DisposableCollectorBase
    {
        readonly ServerSelectController _controller;
        readonly RectTransform _rootTransform;
        readonly IUiPrefabFactory _uiFactory;

        public ServerSelectScreenView Panel { get; private set; }

        public ServerSelectView(ServerSelectController controller, RectTransform rootTransform, IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<ServerSelectScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            Panel.Logo.Sprite = Panel.XplorerLogoSprite;

            Panel.AdvancedFieldIcon.Color = Panel.DefaultIconColor;
            Panel.AdvancedFieldButton.colors = Panel.DefaultColorBlock;

            Panel.VersionInfo.Text = BuildVersionHelper.GetBuildVersionInfo();

            // Starting hidden also runs the field clearing in Hide, so the view is registered with
            // the controller already hidden and with empty fields.
            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);
            
            // This check lets Dispose run even if Construct never spawned a panel, since Panel is
            // still null then.
            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.GameObject);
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
            // The fields are cleared on every hide, so text typed before the panel closed is gone
            // by the next Show.
            Panel.ServerUrlField.Text = string.Empty;
            Panel.ServerApiField.Text = string.Empty;
            Panel.ServerPortField.Text = string.Empty;
        }

        public class Factory : PlaceholderFactory<RectTransform, ServerSelectView>
        {
        }
    }
}
