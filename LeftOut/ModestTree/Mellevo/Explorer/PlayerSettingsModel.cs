/*
 * Holds the player's voice chat mode and camera choices as reactive properties, keeps them in step
 * with the server through ExplorerClient, and drives the voice client's talk state. The
 * constructor first seeds values from the optional injected Settings and then from the client's
 * stored player settings, so the server values win. Initialize runs after construction, wires the
 * subscriptions and only then turns on sending changes to the server. GetInitializationSettings
 * snapshots the values in the same Settings shape that the constructor accepts.
 */
using ModestTree.Mellevo;
using ModestTree.Util;
using System;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerSettingsModel : DisposableCollectorBase
    {
        public enum Method
        {
            PushToTalk,
            AlwaysOn,
            AlwaysOff
        }

        /// <summary>
        /// This has the same shape as the constructor input and the GetInitializationSettings
        /// output, so values can be carried from one instance into a new one.
        /// </summary>
        public class Settings
        {
            public Method Voip;
            public CameraSettingsData.CameraType Camera;
            public CameraSettingsData.CameraType TouchCamera;
        }

        private readonly ExplorerClient _explorerClient;
        private readonly IVoipClient _voipClient;
        /// <summary>
        /// Guards PlayerSettingsChanged. It stays false through the constructor and the
        /// subscription setup, so seeding the values is not echoed back to the server.
        /// </summary>
        private bool _enableSettingsUpdate;
        private ReactiveProperty<bool> _buttonPressed = new ReactiveProperty<bool>(false);
        private ReactiveProperty<Method> _voipMethod = new ReactiveProperty<Method>(Method.PushToTalk);
        private ReactiveProperty<CameraSettingsData.CameraType> _cameraType = new ReactiveProperty<CameraSettingsData.CameraType>(CameraSettingsData.CameraType.Keyboard);
        private ReactiveProperty<CameraSettingsData.CameraType> _touchCameraType = new ReactiveProperty<CameraSettingsData.CameraType>(CameraSettingsData.CameraType.Touch);

        public PlayerSettingsModel(
            [InjectOptional] ExplorerClient explorerClient,
            [InjectOptional] IVoipClient voipClient,
            [InjectOptional] Settings settings
            )
        {
            _explorerClient = explorerClient;
            _voipClient = voipClient;

            if(settings != null )
            {
                _voipMethod.Value = settings.Voip;
                _cameraType.Value = settings.Camera;
                _touchCameraType.Value = settings.TouchCamera;
            }

            if( _explorerClient != null && _explorerClient.PlayerSettings != null)
            {
                UpdatePlayerSettings(_explorerClient.PlayerSettings);
            }

            _enableSettingsUpdate = false;
        }

        [Inject]
        public void Initialize()
        {
            if( _explorerClient != null && _explorerClient.IsOnline)
            {
                // Sync happens only when the client is online. CameraSetting watches just one of
                // the two camera properties for this device, yet both camera values are sent on
                // each change.
                VoipMethod.ParameterlessMerge(CameraSetting).Subscribe(PlayerSettingsChanged).AddTo(this);
            }

            if( _voipClient != null)
            {
                // StartWith makes VoipRecordingChanged run once right away, so the voice client
                // gets the current talk state before any change arrives.
                VoipMethod.ChangedStream.DiscardParameter().Merge(ButtonPressed.ChangedStream.DiscardParameter()).StartWith(Unit.Default).Subscribe(_ => VoipRecordingChanged());
            }

            _enableSettingsUpdate = true;
        }

        /// <summary>
        /// Overwrites both camera values. Once Initialize has run online, a change to the property
        /// that CameraSetting returns can send an update to the server.
        /// </summary>
        public void SetDefaults(CameraSettingsData.CameraType mouseDefault, CameraSettingsData.CameraType touchDefault)
        {
            _cameraType.Value = mouseDefault;
            _touchCameraType.Value = touchDefault;
        }

        public Settings GetInitializationSettings()
        {
            return new Settings()
            {
                Voip = _voipMethod.Value,
                Camera = _cameraType.Value,
                TouchCamera = _touchCameraType.Value
            };
        }

        public ReactiveProperty<bool> ButtonPressed { get { return _buttonPressed; }}
        public ReactiveProperty<Method> VoipMethod { get { return _voipMethod; } }

        /// <summary>
        /// Devices that support touch, and Android or iOS, get the touch camera property, and all
        /// others get the keyboard one.
        /// </summary>
        public ReactiveProperty<CameraSettingsData.CameraType> CameraSetting
        {
            get
            {
                if (UnityEngine.Input.touchSupported || UnityPlatformHelper.IsAndroid || UnityPlatformHelper.IsIos)
                {
                    return _touchCameraType;
                }

                return _cameraType;
            }
        }

        /// <summary>
        /// AlwaysOn and AlwaysOff override the button. With PushToTalk the button state passes
        /// through, so pressed gives true and released gives false.
        /// </summary>
        private void VoipRecordingChanged()
        {
            bool talking = _buttonPressed.Value;

            if(_voipMethod.Value == Method.AlwaysOn)
            {
                talking = true;
            }
            else if(_voipMethod.Value == Method.AlwaysOff)
            {
                talking = false;
            }

            _voipClient.PushToTalkPressed = talking;
        }

        private void PlayerSettingsChanged()
        {
            // Changes that arrive before Initialize finishes are dropped rather than sent.
            if(!_enableSettingsUpdate)
            {
                return;
            }

            _explorerClient.UpdatePlayerSettings(_voipMethod.Value.ToString(), _cameraType.Value.ToString(), _touchCameraType.Value.ToString());
        }

        /// <summary>
        /// A null field leaves the current value alone. Other fields go through Enum.Parse, which
        /// is case-sensitive here and throws on a name that matches no member; for example,
        /// "AlwaysOn" gives Method.AlwaysOn.
        /// </summary>
        private void UpdatePlayerSettings(PlayerSettingsUpdateMessage message)
        {
            if(message.Voip != null)
            {
                _voipMethod.Value = (Method)Enum.Parse(typeof(Method), message.Voip);
            }

            if(message.Camera != null)
            {
                _cameraType.Value = (CameraSettingsData.CameraType)Enum.Parse(typeof(CameraSettingsData.CameraType), message.Camera);
            }

            if (message.TouchCamera != null)
            {
                _touchCameraType.Value = (CameraSettingsData.CameraType)Enum.Parse(typeof(CameraSettingsData.CameraType), message.TouchCamera);
            }
        }

    }
}
