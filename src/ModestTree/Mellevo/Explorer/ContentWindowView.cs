/*
 * Abstract base for a content window whose tagged UI parts are filled in by a UI registry.
 * InitializeBase creates that registry under the injected parent, and InitializeView needs it, so
 * InitializeBase must run first. InitializeView then records the root panel's size, hides the
 * media and text parts, and shows the close button. Hide and Show only toggle the root panel.
 */
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public abstract class ContentWindowView
    {
        [UiTagRoot]
        public MgMonoControl RootPanel
        {
            get;
            protected set;
        }

        [UiTag("label")]
        public MgText Label
        {
            get;
            protected set;
        }

        [UiTag("content")]
        public MgText Content
        {
            get;
            protected set;
        }

        [UiTag("rawimage")]
        public MgMonoControl RawImage
        {
            get;
            protected set;
        }

        [UiTag("background")]
        public MgImage Background
        {
            get;
            protected set;
        }

        [UiTag("play")]
        public MgImage Play
        {
            get;
            protected set;
        }

        [UiTag("pause")]
        public MgImage Pause
        {
            get;
            protected set;
        }

        [UiTag("resize")]
        public MgButton ScaleButton
        {
            get;
            protected set;
        }

        [UiTag("Close")]
        public MgButton CloseButton
        {
            get;
            protected set;
        }

        [UiTag("separator")]
        public MgImage Separator
        {
            get;
            protected set;
        }

        /// <summary>
        /// Both accessors assert that CloseButton exists, so they are valid only after PopulateView
        /// has run.
        /// </summary>
        public bool ShowCloseButton
        {
            get
            {
                Assert.That(CloseButton != null, "Content window's close button has not yet been created");
                return CloseButton.gameObject.activeSelf;
            }
            set
            {
                Assert.That(CloseButton != null, "Content window's close button has not yet been created");
                CloseButton.gameObject.SetActive(value);
            }
        }

        /// <summary>
        /// Captured once from the root panel's rect at initialization, before any subclass
        /// resizing.
        /// </summary>
        protected float _maxWidth;
		protected float _maxHeight;
		/// <summary>
		/// Height divided by width: a 400 by 300 panel gives 0.75.
		/// </summary>
		protected float _aspectRatio;
        protected RectLocals _rect;

        protected MgCanvas _canvas;
        
        IUiRegistry _ui;
        IUiFactory _uiFactory;

        [Inject]
        public void InitializeBase(IUiFactory uiFactory, Transform parent, MgCanvas canvas)
        {
            _uiFactory = uiFactory;
            _canvas = canvas;
            _ui = _uiFactory.Create(parent);
        }

		[Inject]
		public virtual void InitializeView()
		{
			// Fills every UiTag property from the registry's UI; the property reads below depend
			// on this.
			_ui.PopulateView(this);

			_maxWidth = RootPanel.RectTransform.rect.width;
			_maxHeight = RootPanel.RectTransform.rect.height;
			_aspectRatio = _maxHeight / _maxWidth;

			// Play, Pause, Separator, Label and Content start hidden. RawImage, Background and
			// ScaleButton are left as they are.
			Play.gameObject.SetActive(false);
			Pause.gameObject.SetActive(false);
			Separator.gameObject.SetActive(false);
			Label.gameObject.SetActive(false);
			Content.gameObject.SetActive(false);

            ShowCloseButton = true;
		}

        /// <summary>
        /// Call at most once; a second call fails the assert. For anchored position (10,-5) and
        /// size (40,40), the collider's center is (-10,5) and its size is 40 by 40.
        /// </summary>
        public void CreateCloseButtonCollider()
        {
            Assert.That(CloseButton.gameObject.GetComponent<BoxCollider>() == null, "Close button already has a collider");

            var closeButtonCollider = CloseButton.gameObject.AddComponent<BoxCollider>();
            var closeButtonRect = CloseButton.RectTransform.GetLocals();
            closeButtonCollider.center = -closeButtonRect.AnchoredPosition;
            closeButtonCollider.size = closeButtonRect.SizeDelta;
        }

        /// <summary>
        /// Only deactivates the root panel, so the content and layout remain for the next Show.
        /// </summary>
        public virtual void Hide()
        {
            RootPanel.gameObject.SetActive(false);
        }

        public void Show()
        {
            RootPanel.gameObject.SetActive(true);
        }
    }
}
