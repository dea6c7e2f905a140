/*
 * Wraps a spawned invites screen prefab placed under the given parent transform, and lets the
 * invites controller show or hide it. Construct runs after constructor injection: it spawns the
 * panel, sizes it, turns off both bulk-action buttons, starts hidden, and only then registers with
 * the controller. Dispose undoes this in reverse, unregistering before it destroys the spawned
 * root.
 */
using System;
using UnityEngine;
using UniRx;
using Zenject;
using ModestTree.Frontend;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class InvitesView : DisposableCollectorBase
    {
        readonly InvitesController _controller;
        readonly RectTransform _rootTransform;
		readonly IUiPrefabFactory _uiFactory;
	 	
		public InvitesScreenView Panel { get; private set; }

        public InvitesView(
            InvitesController controller,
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
            Panel = _uiFactory.Spawn<InvitesScreenView>(_rootTransform.transform);
            Panel.Root.RectTransform.FillToParent();

            // Both bulk-action buttons start inactive; nothing in this class turns them back on.
            Panel.ClearAllInvitesButton.gameObject.SetActive(false);
            Panel.CloseAllRoomsButton.gameObject.SetActive(false);

            //root
            Panel.Root.RectTransform.FillToParent();
            // Hide dereferences Panel, so it must follow the Spawn call above.
            this.Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // The guard lets Dispose run even if Construct never ran or failed before Panel was
            // set.
            if (Panel != null && Panel.Root != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public class Factory : PlaceholderFactory<RectTransform, InvitesView>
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
