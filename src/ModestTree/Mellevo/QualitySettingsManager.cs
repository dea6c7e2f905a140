/*
 * Applies a chosen sleep timeout and an optional target frame rate when Initialize runs. The frame
 * rate comes from an optional binding with id "RefreshRate".
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class QualitySettingsManager : IInitializable
    {
        public QualitySettingsManager(
            SleepTimeout sleepTimeout,
            [InjectOptional(Id = "RefreshRate")] int? refreshRate)
        {
            _sleepTimeout = sleepTimeout;
            _refreshRate = refreshRate;
        }

        public void Initialize()
        {
            // Maps by name because Unity's own constants use different numbers. Sleep has no case,
            // so it leaves Screen.sleepTimeout unchanged.
            switch (_sleepTimeout)
            {
                case SleepTimeout.SystemSetting:
                    Screen.sleepTimeout = UnityEngine.SleepTimeout.SystemSetting;
                    break;
                case SleepTimeout.NeverSleep:
                    Screen.sleepTimeout = UnityEngine.SleepTimeout.NeverSleep;
                    break;
            }

            if (_refreshRate != null)
            {
                Log.Info("Setting target refresh rate to '{0}'", _refreshRate.Value);
                // Sets the frame rate Unity aims for. When no value was bound, the current target
                // is left as is.
                Application.targetFrameRate = _refreshRate.Value;
            }
            else
            {
                Log.Info("No refresh rate set!");
            }
        }

        public enum SleepTimeout : int
        {
            SystemSetting = 0,
            NeverSleep = 1,
            Sleep = 2
        }

        public int? RefreshRate => _refreshRate;

        private SleepTimeout _sleepTimeout;
        private int? _refreshRate;
    }
}
