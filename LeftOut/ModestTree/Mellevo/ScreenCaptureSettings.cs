/*
 * Holds the screen capture options (a UI-capture flag, a screenshot format and a camera) as
 * reactive properties, and exposes one stream that emits the whole settings object when any of
 * them changes. Only the flag and the format are stored in PlayerPrefs; the camera is set at
 * runtime. Calling ReadFromPlayerPrefs after construction restores saved values over the defaults.
 */
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ScreenCaptureSettings
    {
        const string _captureUiKey = "CaptureUi";
        const string _screenshotFormatKey = "ScreenshotFormat";

        /// <summary>
        /// Initial values are read from Defaults when the instance is created, so changing Defaults
        /// later affects only new instances.
        /// </summary>
        ReactiveProperty<bool> _captureUi = new ReactiveProperty<bool>(Defaults.CaptureUi);
        ReactiveProperty<ScreenshotFormats> _screenshotFormat = new ReactiveProperty<ScreenshotFormats>(Defaults.ScreenshotFormat);
        /// <summary>
        /// Starts as null.
        /// </summary>
        ReactiveProperty<IMtCamera> _camera = new ReactiveProperty<IMtCamera>();

        IObservableRx<ScreenCaptureSettings> _changedStream;

        public ScreenCaptureSettings()
        {
            // Maps each change from any of the three properties to this instance, so subscribers
            // read the current settings rather than the single changed value.
            _changedStream = ObservableEx.ParameterlessMerge(
                _captureUi.ChangedStream, _screenshotFormat.ChangedStream, _camera.ChangedStream)
                .Select(cur => this);
        }

        public IObservableRx<ScreenCaptureSettings> ChangedStream
        {
            get { return _changedStream; }
        }

        public IReactiveProperty<bool> CaptureUi
        {
            get { return _captureUi; }
        }

        public IReactiveProperty<ScreenshotFormats> ScreenshotFormat
        {
            get { return _screenshotFormat; }
        }

        public IReactiveProperty<IMtCamera> Camera
        {
            get { return _camera; }
        }

        public void ReadFromPlayerPrefs()
        {
            // A missing key leaves the current value in place, which is the default for a fresh
            // instance.
            if (PlayerPrefs.HasKey(_captureUiKey))
            {
                _captureUi.Value = PlayerPrefsSerializer.Get<bool>(_captureUiKey);
            }
            if (PlayerPrefs.HasKey(_screenshotFormatKey))
            {
                _screenshotFormat.Value = PlayerPrefsSerializer.Get<ScreenshotFormats>(_screenshotFormatKey);
            }
        }

        /// <summary>
        /// The camera is not saved.
        /// </summary>
        public void SaveToPlayerPrefs()
        {
            PlayerPrefsSerializer.Set(_captureUiKey, _captureUi.Value);
            PlayerPrefsSerializer.Set(_screenshotFormatKey, _screenshotFormat.Value);
        }

        public static class Defaults
        {
            /// <summary>
            /// Static fields rather than constants, so they can be reassigned at runtime.
            /// </summary>
            public static bool CaptureUi = true;
            public static ScreenshotFormats ScreenshotFormat = ScreenshotFormats.Png;
        }

        public enum ScreenshotFormats
        {
            Png,
            Jpg,
            Tga
        }
    }
}
