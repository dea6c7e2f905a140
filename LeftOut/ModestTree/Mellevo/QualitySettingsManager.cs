/*
 * Applies the screen sleep behaviour and the target frame rate once, in Initialize, from values
 * the container injects.
 */
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class QualitySettingsManager : IInitializable
    {
        /// <summary>
        /// Maps one-to-one onto Unity's SleepTimeout constants, which limits configuration to these
        /// two choices.
        /// </summary>
        public enum SleepTimeout
        {
            UseSystemSettings,
            NeverSleep,
        }

        SleepTimeout _sleepTimeout;
        /// <summary>
        /// A null value means no rate was configured.
        /// </summary>
        int? _refreshRate;

        public QualitySettingsManager(
            SleepTimeout sleepTimeout,
            [Inject(Id="RefreshRate")]
            int? refreshRate)
        {
            _sleepTimeout = sleepTimeout;
            _refreshRate = refreshRate;
        }

        public void Initialize()
        {
            switch (_sleepTimeout)
            {
                case SleepTimeout.UseSystemSettings:
                    Screen.sleepTimeout = UnityEngine.SleepTimeout.SystemSetting;
                    break;
                case SleepTimeout.NeverSleep:
                    Screen.sleepTimeout = UnityEngine.SleepTimeout.NeverSleep;
                    break;
            }

            // Only set the refresh rate explicitly if defined in the config
            // Otherwise use Unity's default
            if (_refreshRate != null)
            {
                Log.Info("Setting target refresh rate to '{0}'", _refreshRate.Value);
                // The configured rate becomes Unity's target frame rate. A value of 30, for
                // example, asks Unity to render at most 30 frames per second.
                Application.targetFrameRate = _refreshRate.Value;
            }
            else
            {
                Log.Info("No refresh rate set!");
            }
        }
    }

}
