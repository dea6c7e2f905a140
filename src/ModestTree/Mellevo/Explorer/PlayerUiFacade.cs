using System;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The face of the player's UI subcontainer (PlayerUiInstaller): its kernel runs the UI's
    /// initializables and disposables when the player asks, and InitializeUi builds the UI for a
    /// lesson and gives the camera input the lesson's camera settings. The viewport and the camera
    /// input are those of the player, when it has them.
    /// </summary>
    public class PlayerUiFacade : Kernel
    {
        readonly PlayerUi _playerUi;
        readonly ExplorerViewport _viewport;
        readonly CameraInputHandler _cameraInputHandler;

        public PlayerUiFacade(
            PlayerUi playerUi,
            [InjectOptional] ExplorerViewport viewport,
            [InjectOptional] CameraInputHandler cameraInputHandler)
        {
            _playerUi = playerUi;
            _viewport = viewport;
            _cameraInputHandler = cameraInputHandler;
        }

        public PlayerUi PlayerUi => _playerUi;
        public ExplorerViewport Viewport => _viewport;
        public CameraInputHandler CameraInputHandler => _cameraInputHandler;
        public IReadOnlyReactiveProperty<bool> IsViewInitialized => _playerUi.IsViewInitialized;

        public void InitializeUi(Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest)
        {
            _playerUi.Reinitialize(lessonAssetKey, publishData, projectManifest);
            // The UI's Initialize, run before this, reset the camera input to the defaults; the
            // lesson's own camera settings are given after it.
            _cameraInputHandler?.Reinitialize(publishData.CameraData);
        }
    }
}
