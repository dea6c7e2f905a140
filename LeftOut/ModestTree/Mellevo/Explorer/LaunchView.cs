/*
 * Builds a full-screen launch overlay in code rather than from a prefab, then lets the launch
 * controller show or hide it. Construct creates the View under the given parent, fills the parent,
 * starts hidden and registers with the controller. Dispose unregisters first and then destroys the
 * overlay's GameObject. Show and Hide only toggle the active state of the root; they need
 * Construct to have run.
 */
using System;
using ModestTree.Dalrelor;
using UnityEngine;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class LaunchView : DisposableCollectorBase
    {
        readonly LaunchController _controller;
        readonly RectTransform _rootTransform;

        public View Panel { get; private set; }

        public LaunchView(
            LaunchController controller,
            RectTransform rootTransform)
        {
            _controller = controller;
            _rootTransform = rootTransform;
        }

        [Inject]
        public void Construct()
        {
            Panel = new View(_rootTransform);
            Panel.Root.RectTransform.FillToParent();
            this.Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            // Root is typed as an interface, so the cast is what makes Unity's overloaded null
            // check apply and catch an object that is already destroyed, not just a null
            // reference.
            if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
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

        public class Factory : PlaceholderFactory<RectTransform, LaunchView>
        { }
        #endregion

        /// <summary>
        /// Builds a root object with an MgControl that is stretched over the parent, with a child
        /// image that is stretched over the root as a dim backdrop.
        /// </summary>
        public class View
        {
            public IMgControl Root;
            public IMgImage ClickBlocker;

            public View(RectTransform root)
            {
                var rootGo = new GameObject("Launch View Root");
                rootGo.transform.parent = root;
                // The scale is reset to one because parenting under a scaled canvas can leave a
                // different local scale.
                rootGo.transform.localScale = Vector3.one;
                // Ensures a RectTransform exists before the control is added, so that FillToParent
                // has a rect to stretch.
                var rectTransform = rootGo.GetOrAddComp<RectTransform>();

                Root = rootGo.AddComponent<MgControl>();
                Root.RectTransform.FillToParent();
                Root.SetInteractable(true);

                var clickBlocker = new GameObject("Click Blocker");
                clickBlocker.transform.parent = Root.RectTransform;
                clickBlocker.transform.localScale = Vector3.one;
                var clickBlockerTransform = clickBlocker.GetOrAddComp<RectTransform>();

                ClickBlocker = clickBlocker.AddComponent<MgImage>();
                ClickBlocker.RectTransform.FillToParent();
                // This is black at 30% alpha, so the screen behind stays visible but is dimmed.
                ClickBlocker.Color = new Color(0, 0, 0, 0.3f);
            }
        }
    }
}
