/*
 * Creates a full-screen launch overlay in code rather than from tagged UI. Construct builds the
 * View under the parent passed to the factory, starts it hidden and registers it with the
 * controller; Dispose unregisters it and destroys the root. The View stacks an interactable
 * viewport and a translucent click blocker, both stretched to fill.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Mellevo.Explorer;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class LaunchView : DisposableCollectorBase
	{
		private readonly LaunchController _controller;
		private readonly RectTransform _rootTransform;

        public View Panel { get; private set; } = null;

		public LaunchView(LaunchController controller, RectTransform rootTransform)
		{
			_controller = controller;
			_rootTransform = rootTransform;
		}

		[Inject]
		public void Construct()
		{
			Panel = new View(_rootTransform);
			Panel.Root.RectTransform.FillToParent();

			// Hidden before registering, so the controller receives it inactive and must call
			// Show.
			Hide();
			_controller.RegisterView(this);
		}

		public override void Dispose()
		{
			_controller.UnregisterView(this);

			if (Panel != null && (Panel.Root as Object) != null)
			{
				Object.Destroy(Panel.Root.gameObject);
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

		public class View
		{
			public IMgControl Root;
			public IMgImage ClickBlocker;

			public View(RectTransform root)
			{
				var rootObject = new GameObject("Launch View Root");
				// Each object has its localScale reset to one after parenting, and a RectTransform
				// ensured before an Mg component is added and stretched to fill.
				rootObject.transform.parent = root;
				rootObject.transform.localScale = Vector3.one;
				rootObject.GetOrAddComp<RectTransform>();
				this.Root = rootObject.AddComponent<MgViewport>();
				this.Root.RectTransform.FillToParent();
				this.Root.SetInteractable(true);

				var clickBlockerObject = new GameObject("Click Blocker");
				clickBlockerObject.transform.parent = this.Root.RectTransform;
				clickBlockerObject.transform.localScale = Vector3.one;
				clickBlockerObject.GetOrAddComp<RectTransform>();
				this.ClickBlocker = clickBlockerObject.AddComponent<MgImage>();
				this.ClickBlocker.RectTransform.FillToParent();
				// Black at 30% alpha, so it dims whatever is underneath while covering the whole
				// viewport.
				this.ClickBlocker.Color = new Color(0, 0, 0, 0.3f);
			}
		};

		public class Factory : PlaceholderFactory<RectTransform, LaunchView>
		{
		}
	}
}
