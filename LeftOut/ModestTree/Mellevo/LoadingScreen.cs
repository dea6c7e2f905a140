/*
 * Shows a full-screen loading panel with one logo per product flag and a message whose trailing
 * dots cycle. Show builds the view on first use and resets the animation. Tick advances the dots
 * only while a view exists. Hide destroys the view, so the next Show builds a fresh one.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class LoadingScreen : DisposableCollectorBase
    {
        /// <summary>
        /// Seconds between dot steps; the four steps make one full cycle about every 1.32 seconds.
        /// </summary>
        private const float INTERVAL = 0.33f;
        private readonly IUiFactory _uiFactory;
        private View _view;
        private float _cooldown;
        private int _phase;
        private String _originalMessage;

        /// <summary>
        /// Each step is padded to three characters, so the message keeps the same length while the
        /// dots change.
        /// </summary>
        private readonly string[] _phaseText = new string[] { "   ", ".  ", ".. ", "..."};
        
        public LoadingScreen(IUiFactory uiFactory)
        {
            _uiFactory = uiFactory;
        }

        public void Show(RectTransform root, string message)
        {
            // Root is used only when no view exists yet; a repeated Show reuses the current view
            // and only resets its logos, text and animation.
            if (_view == null)
            {
                _view = _uiFactory.Create(root).CreateView<View>();
                _view.Root.RectTransform.FillToParent();
            }

            var settings = ProductSceneSettings.GetSceneSettings();
            _view.DesignerLogo.gameObject.SetActive(settings.IsDesigner);
            _view.EditorLogo.gameObject.SetActive(settings.IsTalsalio);
            _view.XplorerLogo.gameObject.SetActive(settings.IsXplorer);

            _view.Message.text = message + _phaseText[0];
            _view.Root.gameObject.SetActive(true);
            _cooldown = 0.0f;
            _phase = 0;
            _originalMessage = message;
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
            UnityEngine.GameObject.Destroy(_view.Root.gameObject);
            _view = null;
        }

        public void Tick()
        {
            if (_view != null)
            {
                _cooldown += Time.deltaTime;
                // Time left over past the interval is dropped rather than carried into the next
                // step, because the cooldown goes back to zero.
                if (_cooldown >= INTERVAL)
                {
                    _cooldown = 0;
                    // Wraps after the last step, e.g. phase 3 becomes (3 + 1) % 4 = 0, the blank
                    // padding again.
                    _phase = (_phase + 1) % _phaseText.Length;
                    _view.Message.text = _originalMessage + _phaseText[_phase];
                }
            }

        }

        private class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }
            [UiTag("img_Designer")]
            public MgImage DesignerLogo { get; private set; }
            [UiTag("img_Editor")]
            public MgImage EditorLogo { get; private set; }
            [UiTag("img_Xplorer")]
            public MgImage XplorerLogo { get; private set; }
            [UiTag("txt_loading")]
            public MgText Message { get; private set; }
        }
    }
}
