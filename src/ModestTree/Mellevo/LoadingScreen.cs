/*
 * Shows a full-screen loading view built lazily from a UI factory, turns on only the product logos
 * that match the scene settings, and animates trailing dots after the message. Show creates or
 * reuses the view and restarts the animation; Tick advances the dots while a view exists; Hide
 * destroys the view, so the next Show builds a new one.
 */
using ModestTree.Common;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo
{
    // Displays a default loading screen that is active even at startup.
    // Generally this is just a loading screen whose only visual is the
    // loading logo
    public class LoadingScreen : DisposableCollectorBase
    {
        readonly IUiFactory _uiFactory;
        readonly ProductSceneSettings _sceneSettings;

        View _view;

        /// <summary>
        /// Seconds between dot steps; one full cycle of four phases takes about 1.32 s.
        /// </summary>
        const float INTERVAL = 0.33f;

        float _cooldown;

        int _phase;
        string _originalMessage;

        /// <summary>
        /// Every entry is three characters wide, so the message length stays the same as the dots
        /// change.
        /// </summary>
        readonly string[] _phaseText =
        {
            "   ",
            ".  ",
            ".. ",
            "...",
        };

        public LoadingScreen(
            IUiFactory uiFactory,
            ProductSceneSettings sceneSettings)
        {
            _uiFactory = uiFactory;
            _sceneSettings = sceneSettings;
        }

        public void Show(RectTransform root, string message)
        {
            // Only the first Show after construction or after Hide creates a view; later calls
            // reuse it and just refresh the logos and text.
            if (_view == null)
            {
                _view = _uiFactory.Create(root).CreateView<View>();

                _view.Root.RectTransform.FillToParent();
            }

            _view.DesignerLogo.gameObject.SetActive(_sceneSettings.IsDesigner);
            _view.EditorLogo.gameObject.SetActive(_sceneSettings.IsTalsalio);
            _view.XplorerLogo.gameObject.SetActive(_sceneSettings.IsXplorer);
            _view.TechCompanionLogo.gameObject.SetActive(_sceneSettings.IsTechCompanion);
            _view.BarcLogo.gameObject.SetActive(_sceneSettings.IsBarc);

            _view.Message.Text = message + _phaseText[0];

            _view.Root.gameObject.SetActive(true);
            // Resetting here means a Show on an already visible screen starts the dots over from
            // blank.
            _cooldown = 0.0f;
            _phase = 0;
            _originalMessage = message;
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
            // Destroying the root also removes the logos and message; nulling _view stops Tick
            // from writing to a destroyed view.
            Object.Destroy(_view.Root.gameObject);
            _view = null;
        }

        public void Tick()
        {
            if (_view != null)
            {
                // Overshoot past INTERVAL is dropped when the cooldown resets: at 0.35 s
                // accumulated the phase moves from 0 to 1 (".  ") and timing restarts from zero.
                _cooldown += Time.deltaTime;
                if (_cooldown >= INTERVAL)
                {
                    _cooldown = 0.0f;
                    _phase = (_phase + 1) % _phaseText.Length;

                    _view.Message.Text = _originalMessage + _phaseText[_phase];
                }
            }
        }

        class View
        {
            [UiTagRoot]
            public IMgControl Root
            {
                get; private set;
            }

            [UiTag("img_Designer")]
            public IMgImage DesignerLogo
            {
                get; private set;
            }

            [UiTag("img_Editor")]
            public IMgImage EditorLogo
            {
                get; private set;
            }

            [UiTag("img_Xplorer")]
            public IMgImage XplorerLogo
            {
                get; private set;
            }

            [UiTag("img_TechCompanion")]
            public IMgImage TechCompanionLogo
            {
                get; private set;
            }

            [UiTag("img_Barc")]
            public IMgImage BarcLogo
            {
                get; private set;
            }

            [UiTag("txt_loading")]
            public IMgText Message
            {
                get; private set;
            }
        }
    }
}
