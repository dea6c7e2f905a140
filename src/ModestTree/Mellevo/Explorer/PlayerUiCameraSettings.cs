/*
 * Builds the camera-mode list in the player settings UI and keeps its selected row in step with
 * the scene's active camera type. Construct creates the list under the given parent and fills it
 * with rows that depend on the input devices present and on whether a nav mesh is enabled. It then
 * subscribes so that every change of the active camera type re-marks the selected row. A click on
 * a row passes through a camera-lock check and a nav mesh check before the scene controller is
 * asked to switch. Subscriptions made with AddTo(this) are released by base.Dispose.
 */
using System;
using System.Collections.Generic;
using Zenject;
using UniRx;
using UnityEngine;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using Mgui = ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiCameraSettings : DisposableCollectorBase
    {
        /// <summary>
        /// Row models in display order, rebuilt by PopulateCameraList and walked by
        /// UpdateRowHighlight; each row's Data holds its CameraType boxed, so the highlight pass
        /// can cast it back.
        /// </summary>
        readonly List<PlayerUiSettingsList.ListRowModel> _cameraControlModels =
            new List<PlayerUiSettingsList.ListRowModel>();

        private readonly PlayerUiSettingsList.Factory _settingsListFactory;
        private readonly ExplorerSceneController _sceneController;
        private readonly NavMeshManager _navMeshManager;
        /// <summary>
        /// May be null because it is injected with InjectOptional; ChangeCameraMode checks for null
        /// before reading the lock.
        /// </summary>
        private readonly PlayerCamera _playerCamera;
        private readonly SignalBus _signalBus;
        readonly Transform _parent;
        PlayerUiSettingsList _cameraControlsList;

        /// <summary>
        /// Only stores dependencies; the list is not created until Construct runs.
        /// </summary>
        public PlayerUiCameraSettings(
            PlayerUiSettingsList.Factory settingsListFactory,
            ExplorerSceneController sceneController,
            PlayerSettingsModel playerSettingsModel,
            NavMeshManager navMeshManager,
            [InjectOptional] PlayerCamera playerCamera,
            SignalBus signalBus,
            Transform parent)
        {
            _settingsListFactory = settingsListFactory;
            _sceneController = sceneController;
            _navMeshManager = navMeshManager;
            _playerCamera = playerCamera;
            _signalBus = signalBus;
            _parent = parent;
        }

        /// <summary>
        /// Runs after constructor injection. The list must exist before PopulateCameraList fills
        /// it, and the subscription re-runs UpdateRowHighlight each time ActiveCameraType emits.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _cameraControlsList = _settingsListFactory.Create(_parent);
            PopulateCameraList();

            _sceneController.ActiveCameraType.Subscribe(_ => UpdateRowHighlight()).AddTo(this);
        }

        /// <summary>
        /// Forwards to the list, which is null until Construct, so reading or writing this earlier
        /// throws a NullReferenceException.
        /// </summary>
        public bool Show
        {
            get { return _cameraControlsList.Show; }
            set { _cameraControlsList.Show = value; }
        }

        /// <summary>
        /// Disposes the list first, then base.Dispose releases every subscription added with
        /// AddTo(this).
        /// </summary>
        public override void Dispose()
        {
            _cameraControlsList.Dispose();
            base.Dispose(); // call at end of Dispose()
        }

        /// <summary>
        /// Clears and rebuilds the rows in a fixed order. With mouse, keyboard, touch and an
        /// enabled nav mesh all present, there are six rows: Free Flight, First Person, Orbit,
        /// Fixed, On Screen Free Flight, On Screen First Person. With neither a mouse-and-keyboard
        /// pair nor touch, only Orbit and Fixed remain.
        /// </summary>
        private void PopulateCameraList()
        {
            _cameraControlModels.Clear();

            // Desktop modes need both a mouse and a keyboard; one without the other adds neither
            // row.
            if (Mgui.Input.MtInput.MousePresent && Mgui.Input.MtInput.KeyboardPresent)
            {
                var flightModeRow = new PlayerUiSettingsList.ListRowModel();
                flightModeRow.Data = CameraSettingsData.CameraType.FreeFlight;
                flightModeRow.Label = "Free Flight";
                flightModeRow.OnClicked.Subscribe(_ => ChangeCameraMode(CameraSettingsData.CameraType.FreeFlight)).AddTo(this);
                _cameraControlModels.Add(flightModeRow);

                // The nav mesh is read only while the rows are built; ChangeCameraMode reads it
                // again at click time, because it can change after this list exists.
                if (_navMeshManager.NavMeshEnabled)
                {
                    var firstPersonModeRow = new PlayerUiSettingsList.ListRowModel();
                    firstPersonModeRow.Data = CameraSettingsData.CameraType.FirstPerson;
                    firstPersonModeRow.Label = "First Person";
                    firstPersonModeRow.OnClicked.Subscribe(_ => ChangeCameraMode(CameraSettingsData.CameraType.FirstPerson)).AddTo(this);
                    _cameraControlModels.Add(firstPersonModeRow);
                }
            }

            var orbitModeRow = new PlayerUiSettingsList.ListRowModel();
            orbitModeRow.Data = CameraSettingsData.CameraType.Orbit;
            orbitModeRow.Label = "Orbit";
            orbitModeRow.OnClicked.Subscribe(_ => ChangeCameraMode(CameraSettingsData.CameraType.Orbit)).AddTo(this);
            _cameraControlModels.Add(orbitModeRow);

            var fixedModeRow = new PlayerUiSettingsList.ListRowModel();
            fixedModeRow.Data = CameraSettingsData.CameraType.Fixed;
            fixedModeRow.Label = "Fixed";
            fixedModeRow.OnClicked.Subscribe(_ => ChangeCameraMode(CameraSettingsData.CameraType.Fixed)).AddTo(this);
            _cameraControlModels.Add(fixedModeRow);

            // Touch devices get the on-screen variants, with the same nav mesh condition on the
            // first-person row.
            if (UnityPlatformHelper.IsTouchSupported)
            {
                var onScreenFlightModeRow = new PlayerUiSettingsList.ListRowModel();
                onScreenFlightModeRow.Data = CameraSettingsData.CameraType.OnScreenFreeFlight;
                onScreenFlightModeRow.Label = "On Screen Free Flight";
                onScreenFlightModeRow.OnClicked.Subscribe(_ => ChangeCameraMode(CameraSettingsData.CameraType.OnScreenFreeFlight)).AddTo(this);
                _cameraControlModels.Add(onScreenFlightModeRow);

                if (_navMeshManager.NavMeshEnabled)
                {
                    var onScreenFirstPersonModeRow = new PlayerUiSettingsList.ListRowModel();
                    onScreenFirstPersonModeRow.Data = CameraSettingsData.CameraType.OnScreenFirstPerson;
                    onScreenFirstPersonModeRow.Label = "On Screen First Person";
                    onScreenFirstPersonModeRow.OnClicked.Subscribe(_ => ChangeCameraMode(CameraSettingsData.CameraType.OnScreenFirstPerson)).AddTo(this);
                    _cameraControlModels.Add(onScreenFirstPersonModeRow);
                }
            }

            // Selection is marked on the models before they are handed to the list, so the list
            // receives them already highlighted.
            UpdateRowHighlight();
            _cameraControlsList.UpdateList(_cameraControlModels);
        }

        /// <summary>
        /// A lock returns quietly with no notification. A first-person type without a nav mesh
        /// fires a warning through the signal bus and stops. Any other case goes to the scene
        /// controller. The row highlight is not changed here; it moves only when ActiveCameraType
        /// emits.
        /// </summary>
        private void ChangeCameraMode(CameraSettingsData.CameraType cameraType)
        {
            if (_playerCamera != null && _playerCamera.CameraTypeLocked.Value)
            {
                // we aren't allowed to change the current camera type
                return;
            }

            // Both first-person variants walk on the nav mesh, so a row built while it was enabled
            // is refused if it has since been turned off.
            if (cameraType == CameraSettingsData.CameraType.FirstPerson || cameraType == CameraSettingsData.CameraType.OnScreenFirstPerson)
            {
                if (!_navMeshManager.NavMeshEnabled)
                {
                    // only show notification if camera nav is required
                    var notification = new PlayerNotificationSignal(ToastHandler.Types.Warning, "Navigation Area Not Detected", "Move to navigation area and try again");
                    _signalBus.Fire(notification);

                    // can't put player in camera nav mode without navmesh
                    return;
                }
            }

            _sceneController.SetActiveCameraType(cameraType);
        }

        /// <summary>
        /// Each row carries a different camera type, so at most one row ends up selected. If the
        /// active type has no row, for example Free Flight on a device without a keyboard, no row
        /// is selected.
        /// </summary>
        private void UpdateRowHighlight()
        {
            foreach (var cameraRowModel in _cameraControlModels)
            {
                // Every row built by PopulateCameraList stores a CameraType in Data, so this
                // unboxing cast matches.
                var cameraType = (CameraSettingsData.CameraType)cameraRowModel.Data;
                cameraRowModel.IsSelected = cameraType == _sceneController.ActiveCameraType.Value;
            }
        }

        /// <summary>
        /// Zenject factory; its Transform argument becomes the parent passed to the constructor.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, PlayerUiCameraSettings>
        { }
    }
}
