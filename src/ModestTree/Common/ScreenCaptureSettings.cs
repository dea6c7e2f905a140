/*
 * Holds the options for one screen capture as reactive properties: whether UI is captured, the
 * image format, and the camera to render from. ChangedStream reports the object itself whenever
 * any of the three changes. Only the UI flag and the format are stored in saved settings through
 * SavedSettingsHelper; the camera exists only at runtime.
 */
using Zenject;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Common
{
    /// <summary>
    /// Provides:
    /// 1) Runtime functionality and events for a screenshot
    /// 2) Methods to save screenshot settings to player preferences
    /// </summary>
    public class ScreenCaptureSettings
    {
        readonly SavedSettingsHelper _savedSettingsHelper;

        IObservableRx<ScreenCaptureSettings> _changedStream;

        /// <summary>
        /// Starts as null, which DefaultScreenCaptureHandler treats as a request to capture the
        /// screen rather than render from a camera.
        /// </summary>
        ReactiveProperty<IMtCamera> _camera = new ReactiveProperty<IMtCamera>();
        ReactiveProperty<bool> _captureUi = new ReactiveProperty<bool>(Defaults.CaptureUi);
        ReactiveProperty<SavedSettings.ScreenCaptureSettings.ScreenshotFormats> _screenshotFormat =
            new ReactiveProperty<SavedSettings.ScreenCaptureSettings.ScreenshotFormats>(Defaults.ScreenshotFormat);

        public IObservableRx<ScreenCaptureSettings> ChangedStream => _changedStream;
        public IReactiveProperty<bool> CaptureUi => _captureUi;
        public IReactiveProperty<SavedSettings.ScreenCaptureSettings.ScreenshotFormats> ScreenshotFormat => _screenshotFormat;
        public IReactiveProperty<IMtCamera> Camera => _camera;

        public ScreenCaptureSettings(SavedSettingsHelper savedSettingsHelper)
        {
            // The change streams of all three properties are merged and mapped to this instance,
            // so subscribers receive the settings object and can read every current value.
            _changedStream = ObservableEx.ParameterlessMerge(
                    _captureUi.ChangedStream,
                    _screenshotFormat.ChangedStream,
                    _camera.ChangedStream)
                .Select(cur => this);

            _savedSettingsHelper = savedSettingsHelper;
        }

        /// <summary>
        /// Starting values for new instances; because they are static fields, changing them affects
        /// every instance created afterward.
        /// </summary>
        public static class Defaults
        {
            public static bool CaptureUi = true;
            public static SavedSettings.ScreenCaptureSettings.ScreenshotFormats ScreenshotFormat =
                SavedSettings.ScreenCaptureSettings.ScreenshotFormats.PNG;
        }

        /// <summary>
        /// Overwrites the two persisted values from saved settings and leaves the camera as it is.
        /// </summary>
        public void ReadFromPlayerPrefs()
        {
            var savedSettings = _savedSettingsHelper.GetSettings();
            _captureUi.Value = savedSettings.ScreenCapture.CaptureUi;
            _screenshotFormat.Value = savedSettings.ScreenCapture.ScreenshotFormat;
        }

        /// <summary>
        /// Writes the two values into the shared settings object before asking the helper to save
        /// it.
        /// </summary>
        public void SaveToPlayerPrefs()
        {
            var savedSettings = _savedSettingsHelper.GetSettings();
            savedSettings.ScreenCapture.CaptureUi = _captureUi.Value;
            savedSettings.ScreenCapture.ScreenshotFormat = _screenshotFormat.Value;
            _savedSettingsHelper.SaveSettings();
        }
    }
}
