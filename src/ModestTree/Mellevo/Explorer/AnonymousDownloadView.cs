/*
 * Builds a download panel under a given RectTransform and hands it to its controller. Zenject runs
 * Construct after the constructor: it creates the panel from View, finds the button's text, clears
 * the status line, hides the panel and registers with the controller. Show and Hide toggle the
 * panel's GameObject and whether the download button can be pressed, and Hide also clears the
 * status. Panel and ButtonText stay null until Construct has run, so Show, Hide and Dispose rely
 * on that order.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AnonymousDownloadView : DisposableCollectorBase
    {
        private readonly AnonymousDownloadController _controller;
        private readonly RectTransform _rootTransform;
        private readonly IUiFactory _uiFactory;

        public AnonymousDownloadView(
            AnonymousDownloadController controller,
            RectTransform rootTransform,
            IUiFactory uiFactory)
        {
            _controller = controller;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        public View Panel { get; private set; }

        public IMgText ButtonText { get; private set; }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Create(_rootTransform.transform).CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            // Passing false skips inactive children, so ButtonText is null if the only text under
            // the button is inactive.
            ButtonText = Panel.DownloadButton.GetComponentInChildren<IMgText>(false);

            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;

            Hide();

            _controller.RegisterView(this);
        }

        public override void Dispose()
        {
            // The controller drops this view before its panel is destroyed.
            _controller.UnregisterView(this);

            // Casting to UnityEngine.Object brings in Unity's overloaded null check, which also
            // treats an already destroyed root as null and so skips a second Destroy.
            if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
            Panel.DownloadButton.interactable = true;
        }

        public void Hide()
        {
            // Clearing here means a status line from one showing is gone the next time Show is
            // called.
            Panel.Status.Text = string.Empty;
            Panel.Status.Color = Panel.StatusDefaultColor;

            Panel.Root.gameObject.SetActive(false);
            Panel.DownloadButton.interactable = false;
        }

        public class View
        {
            [UiTagRoot]
            public IMgControl Root {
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
            
            [UiTag("Status")]
            public IMgText Status {
                get;
                private set;
            }

            [UiTag("Title")]
            public IMgText Title {
                get;
                private set;
            }

            [UiTag("ContentText")]
            public IMgText Content {
                get;
                private set;
            }

            [UiTag("DownloadButton")]
            public IMgButton DownloadButton {
                get;
                private set;
            }
        }

        /// <summary>
        /// Create(rect) builds a view whose rootTransform is rect, and Construct then runs on it.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AnonymousDownloadView>
        {
        }
    }
}
