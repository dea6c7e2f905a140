/*
 * Shows the latest StatusBar message in the status bar view and fades it out over time. Each new
 * message resets the post time. Every tick, the text alpha is recomputed from the time elapsed,
 * using real time so that time scale has no effect. Settings are optional and fall back to 2
 * seconds of full display followed by a 0.5 second fade.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System;
using ModestTree;
using Zenject;
using UniRx;
using UniRx.Triggers;

namespace ModestTree.Mellevo
{
    public class StatusBarWindowController : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly Settings _settings;
        readonly StatusBar _statusBar;
        readonly StatusBarWindowView _view;
        float _lastPostTime;

        public StatusBarWindowController(
            StatusBarWindowView view,
            StatusBar statusBar,
            [InjectOptional]
            Settings settings)
        {
            _settings = settings ?? new Settings();
            _statusBar = statusBar;
            _view = view;
        }

        public void Initialize()
        {
            // StartWith clears the text and sets the post time once at startup, before any real
            // message arrives.
            _statusBar.MessageStream.StartWith("").Subscribe(OnMessageAdded).AddTo(this);
        }

        public void Tick()
        {
            var textColor = _view.TextColor;
            _view.Text.color = new Color(textColor.r, textColor.g, textColor.b, GetTextAlpha());
        }

        float GetTextAlpha()
        {
            // The alpha stays at 1 for DisplayTime seconds and then falls linearly to 0 over
            // FadeTime. With the defaults, 2.25 seconds after a post gives 1 - 0.25/0.5 = 0.5, and
            // from 2.5 seconds on it gives 0. If FadeTime is 0, the second check fails and the
            // alpha is 0, so there is no division by zero.
            float timeSincePost = Time.realtimeSinceStartup - _lastPostTime;
            if (timeSincePost < _settings.DisplayTime)
            {
                return 1;
            }

            timeSincePost -= _settings.DisplayTime;
            if (timeSincePost < _settings.FadeTime)
            {
                return 1 - (timeSincePost / _settings.FadeTime);
            }

            return 0;
        }

        void OnMessageAdded(string message)
        {
            _view.Text.text = message;
            _lastPostTime = Time.realtimeSinceStartup;
        }

        [Serializable]
        public class Settings
        {
            public float DisplayTime = 2;
            public float FadeTime = .5f;
        }
    }
}
