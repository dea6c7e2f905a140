/*
 * Keeps an Ocean component from the loaded model following the active camera. Two inputs feed the
 * same UpdateOcean step: Reinitialize finds the ocean in a new model, and the camera subscription
 * tracks camera changes. The ocean is configured once both are present, whichever arrives last.
 * Dispose drops the subscription and cleans up the current ocean.
 */
using UniRx;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class OceanHandler : DisposableCollectorBase, IInitializable
    {
        readonly ExplorerSceneController _sceneController;

        Ocean _ocean;
        IMtCamera _camera;

        public OceanHandler(ExplorerSceneController sceneController)
        {
            _sceneController = sceneController;
        }

        public void Initialize()
        {
            _sceneController.Camera
                .Subscribe(OnCameraChanged)
                .AddTo(this);
        }

        public override void Dispose()
        {
            base.Dispose();

            _ocean?.Cleanup();
        }

        public void Reinitialize(ModelLoadResult loaderResult)
        {
            // GetComponentInChildren returns null when the model has no Ocean, and UpdateOcean
            // then does nothing.
            _ocean = loaderResult.RootObject.GetComponentInChildren<Ocean>();
            UpdateOcean();
        }

        void OnCameraChanged(IMtCamera camera)
        {
            _camera = camera;
            UpdateOcean();
        }

        /// <summary>
        /// Every call with both values present reassigns the follow target and runs
        /// Initialize(false) again, so each camera change or model reload sets the ocean up afresh.
        /// </summary>
        void UpdateOcean()
        {
            if(_ocean == null)
            {
                return;
            }

            if(_camera != null)
            {
                _ocean.AssignFolowTarget(_camera.UnityCamera.transform);
                _ocean.Initialize(false);
            }
        }
    }
}
