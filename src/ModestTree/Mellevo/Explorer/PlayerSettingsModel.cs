/*
 * Tracks the voice chat mode and the push-to-talk key state. When a voice client is injected, it
 * drives that client's recording flag from them. Several input handles can hold push-to-talk at
 * once, and the pressed flag stays true until all are released. AlwaysOn and AlwaysOff override
 * the key, while PushToTalk follows it. The mode can be seeded from, and read back as, a Settings
 * object.
 */
using System;
using System.Collections.Generic;
using UniRx;
using ModestTree.Mellevo;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // Keeps track of a few per-Player settings and exposes some of them publicly
    public class PlayerSettingsModel : DisposableCollectorBase
    {
        private readonly IVoipClient _voipClient;
        /// <summary>
        /// The handles currently holding push-to-talk. Because this is a set, pressing the same
        /// handle twice counts once.
        /// </summary>
        private readonly HashSet<string> _pushToTalkHandles = new HashSet<string>();
        private readonly ReactiveProperty<bool> _pushToTalkPressed = new ReactiveProperty<bool>(false);
        private readonly ReactiveProperty<Method> _voipMethod = new ReactiveProperty<Method>(Method.PushToTalk);

        public enum Method
        {
            PushToTalk,
            AlwaysOn,
            AlwaysOff
        }

        /// <summary>
        /// Both dependencies are optional. Without settings the mode stays at its PushToTalk
        /// default.
        /// </summary>
        public PlayerSettingsModel([InjectOptional] IVoipClient voipClient, [InjectOptional] Settings settings)
        {
            _voipClient = voipClient;
            if(settings != null)
            {
                _voipMethod.Value = settings.Voip;
            }
        }

        [Inject]
        public void Initialize()
        {
            if(_voipClient != null)
            {
                // Merging both discarded-value streams makes a change to either one recompute
                // recording. StartWith pushes the client a state right away rather than only after
                // the first change. With no voice client, nothing subscribes and the properties
                // just hold values.
                Observable.Merge(_voipMethod.DiscardParameter(), _pushToTalkPressed.DiscardParameter()).StartWith(Unit.Default).Subscribe(_ =>
                {
                    VoipRecordingChanged();
                });
            }
        }

        public Settings GetInitializationSettings()
        {
            return new Settings()
            {
                Voip = _voipMethod.Value,
            };
        }

        public IReadOnlyReactiveProperty<bool> PushToTalkPressed
        {
            get { return _pushToTalkPressed; }
        }

        public IReadOnlyReactiveProperty<Method> VoipMethod
        {
            get { return _voipMethod; }
        }

        public void SetPushToTalkPressed(bool isPressed, string inputKeyHandle)
        {
            if(isPressed)
            {
                _pushToTalkHandles.Add(inputKeyHandle);
            }
            else
            {
                _pushToTalkHandles.Remove(inputKeyHandle);
            }

            // Example: handles "a" and "b" are pressed, then "a" is released, leaving count 1 and
            // still pressed; releasing "b" makes it false. Releasing a handle that is not in the
            // set changes nothing.
            _pushToTalkPressed.Value = _pushToTalkHandles.Count > 0;
        }

        public void SetVoipMethod(Method method)
        {
            _voipMethod.Value = method;
        }

        private void VoipRecordingChanged()
        {
            // Starts from the key state, then lets the two fixed modes override it.
            bool recordingIsActive = _pushToTalkPressed.Value;

            if(_voipMethod.Value == Method.AlwaysOn)
            {
                recordingIsActive = true;
            }
            else if(_voipMethod.Value == Method.AlwaysOff)
            {
                recordingIsActive = false;
            }

            _voipClient.PushToTalkPressed = recordingIsActive;
        }

        public class Settings
        {
            public Method Voip;
        }
    }
}
