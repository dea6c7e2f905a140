/*
 * Asset-based installer holding inspector-edited Settings for highlighting, buttons, gizmos,
 * window pinning, dock splitting and the DorriZa window system. It binds each one as an instance
 * under its own type, so a class asking for that Settings type receives the asset's object.
 * MellevoCommonInstaller loads this asset before its other bindings.
 */
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MellevoCommonSettingsInstaller : ScriptableObjectInstaller<MellevoCommonSettingsInstaller>
    {
        public HighLightManager.Settings HighLightManager;

        public HighLighter.Settings HighLighter;

        public AutoSizeButton.Settings AutoSizeButton;

        public Gizmo3dSystemInstaller.Settings Gizmo3dSystemInstaller;

        /// <summary>
        /// The field name differs from its type, but binding is by type, so GizmoHandlerPosition
        /// still receives it.
        /// </summary>
        public GizmoHandlerPosition.Settings GizmoViewPosition;

        public GizmoHandlerRotation.Settings GizmoHandlerRotation;

        public GizmoHandlerCamera.Settings GizmoHandlerCamera;

        public GizmoHandlerLight.Settings GizmoHandlerLight;

        public GizmoHandlerScale.Settings GizmoHandlerScale;

        public GizmoControlHandlerDragRotationOnAxis.Settings GizmoControlHandlerDragRotationOnAxis;

        public GizmoControlHandlerDragScaleOnAxis.Settings GizmoControlHandlerDragScaleOnAxis;

        public PinnWindowManager.Settings PinnWindowManager;

        public DockSplitterHelper.Settings DockSplitterHelper;

        /// <summary>
        /// Only the Common part of this wrapper is bound, as CommonWindowSettings.
        /// </summary>
        public WindowSystemSettings DorriZa;

        public override void InstallBindings()
        {
            // Types are inferred from each field, so every Settings class here gets exactly one
            // instance.
            Container.BindInstance(AutoSizeButton);
            Container.BindInstance(Gizmo3dSystemInstaller);
            Container.BindInstance(GizmoViewPosition);
            Container.BindInstance(GizmoHandlerRotation);
            Container.BindInstance(GizmoHandlerCamera);
            Container.BindInstance(GizmoHandlerLight);
            Container.BindInstance(GizmoHandlerScale);
            Container.BindInstance(GizmoControlHandlerDragRotationOnAxis);
            Container.BindInstance(GizmoControlHandlerDragScaleOnAxis);
            Container.BindInstance(HighLightManager);
            Container.BindInstance(HighLighter);
            Container.BindInstance(PinnWindowManager);
            Container.BindInstance(DockSplitterHelper);
            // This reads through DorriZa, so that field must be set in the asset.
            Container.BindInstance(DorriZa.Common);
        }

        [System.Serializable]
        public class WindowSystemSettings
        {
            public CommonWindowSettings Common;
        }
    }
}
