/*
 * Installs the 3D gizmo system in two layers. The parent container gets the decorator utility and
 * pool, the serializer registrations, and Gizmos3dFacade with its interfaces resolved from a
 * sub-container. SubInstaller fills that sub-container: first the core popup, settings and input
 * services, then a Gizmos scene root, one control pool per GizmoStyle taken from Settings.Prefabs,
 * pools for the handlers and drag handlers, and routes from the editor gizmo command signals to
 * GizmoModeChangeHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Installs the 3D gizmo system; Settings must already be bound in the parent, as
    /// MellevoCommonSettingsInstaller does.
    /// </summary>
    public class Gizmo3dSystemInstaller : Installer<Gizmo3dSystemInstaller>
    {
        readonly Settings _settings;

        public Gizmo3dSystemInstaller(Settings settings)
        {
            _settings = settings;
        }

        public override void InstallBindings()
        {
            Container.Bind<GizmoDecoratorUtil>().AsSingle();

            Container.BindEditPropertyDecoratorPool<GizmoPropertyDecorator, GizmoPropertyDecoratorPool>();
            Container.BindEditPropertyDecoratorForId<GizmoPropertyDecorator>("Gizmos");

            // Bindings made in SubInstaller stay inside that sub-container, and only the facade is
            // exposed here. Objects the sub-container creates go under a new GameObject named
            // Gizmos3dFacade.
            Container.BindInterfacesAndSelfTo<Gizmos3dFacade>()
                .FromSubContainerResolve().ByInstaller<SubInstaller>()
                .WithDefaultGameObjectParent("Gizmos3dFacade")
                .AsSingle();

            // Each gizmo enum is registered with the serializer under its name string and a fixed
            // integer id.
            Container.InstallSerializerEnum<Gizmo3dRotateCenterTypes>("Gizmo3dRotateCenterTypes", 369286422);
            Container.InstallSerializerEnum<Gizmo3dSpaces>("Gizmo3dSpaces", 529767947);
            Container.InstallSerializerEnum<Gizmo3dModes>("Gizmo3dModes", 230616669);

            // The user settings type uses its own serializer class rather than the enum
            // registration.
            Container.InstallSerializer<Gizmo3dUserSettings, Gizmo3dUserSettingsSerializer>("Gizmo3dModel", 492932303);
        }

        /// <summary>
        /// Maps each GizmoStyle to the prefab its control pool instantiates. InstallMisc looks up
        /// every style, so each needs an entry; a duplicate style makes ToDictionary throw.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public List<ControlInfo> Prefabs;

            [Serializable]
            public class ControlInfo
            {
                public GizmoStyle Style;
                public GameObject Prefab;
            }
        }

        /// <summary>
        /// Runs inside the facade's sub-container, and its constructor arguments are resolved
        /// there; Settings is found in the parent container.
        /// </summary>
        public class SubInstaller : Installer<SubInstaller>
        {
            readonly Settings _settings;
            readonly IInstantiator _gameObjectInstantiator;

            public SubInstaller(
                IInstantiator gameObjectInstantiator,
                Settings settings)
            {
                _gameObjectInstantiator = gameObjectInstantiator;
                _settings = settings;
            }

            public override void InstallBindings()
            {
                InstallCore();
                InstallMisc();
            }

            void InstallCore()
            {
                // The facade is bound inside the sub-container so that FromSubContainerResolve in
                // the parent can find it.
                Container.Bind<Gizmos3dFacade>().AsSingle();
                Container.BindInterfacesAndSelfTo<Gizmo3dPopupView>().AsSingle();
                Container.BindInterfacesAndSelfTo<Gizmo3dPopupHandler>().AsSingle();
                Container.BindUiFactory("Gizmos3dPopup").WhenInjectedInto<Gizmo3dPopupView>();
                Container.BindInterfacesAndSelfTo<Gizmo3dUserSettingsSaveAndLoader>().AsSingle();
                // The model is not constructed on its own but read from the save-and-load
                // singleton's Model property. AsCached makes every consumer get that one object.
                Container.Bind<Gizmo3dUserSettings>().FromResolveGetter<Gizmo3dUserSettingsSaveAndLoader>(x => x.Model).AsCached();
                Container.BindInterfacesAndSelfTo<PoolableManager>().AsSingle();
                Container.Bind<Ref<Gizmo3dInputArgs>>().AsSingle();
                Container.BindInterfacesAndSelfTo<PoolSpawnNotifier<Gizmo3dInputArgs>>().AsSingle();
                // Zenject runs lower execution orders first, so this notifier ticks after bindings
                // left at the default of 0.
                Container.BindExecutionOrder<PoolSpawnNotifier<Gizmo3dInputArgs>>(50);
            }

            void InstallMisc()
            {
                // The root is made through the injected instantiator, so it lands under the
                // context's default parent. Controls is created directly and attached with
                // SetParent(root, false), which keeps its local transform.
                var root = _gameObjectInstantiator.CreateEmptyGameObject("Gizmos").transform;
                Container.Bind<GizmoControlSpawner>().AsSingle();

                var controlsRoot = new GameObject("Controls").transform;
                controlsRoot.SetParent(root, false);
                // Only GizmoControl.Pool instances receive this Controls transform.
                Container.BindInstance(controlsRoot).WhenInjectedInto<GizmoControl.Pool>();

                var controlDict = _settings.Prefabs.ToDictionary(x => x.Style, x => x.Prefab);

                // One pool per GizmoStyle value, tagged with the style as its id and injected only
                // into GizmoControlSpawner. Each pool instantiates that style's prefab and takes
                // its GizmoControl component.
                foreach (var style in EnumHelper.Iterate<GizmoStyle>())
                {
                    Container.BindMemoryPool<GizmoControl, GizmoControl.Pool>().WithId(style)
                        .FromComponentInNewPrefab(controlDict[style])
                        .WhenInjectedInto<GizmoControlSpawner>();
                }

                Container.BindMemoryPool<GizmoHandlerLight, GizmoHandlerLight.Pool>();
                Container.BindMemoryPool<GizmoHandlerCamera, GizmoHandlerCamera.Pool>();
                Container.BindMemoryPool<GizmoHandlerPosition, GizmoHandlerPosition.Pool>();
                Container.BindMemoryPool<GizmoHandlerRotation, GizmoHandlerRotation.Pool>();
                Container.BindMemoryPool<GizmoHandlerScale, GizmoHandlerScale.Pool>();
                Container.BindInterfacesAndSelfTo<GizmoModeChangeHandler>().AsSingle();

                Container.Bind<GizmoControlHandlerSpawner>().AsSingle();

                Container.BindMemoryPool<GizmoControlHandlerDragCameraFovOnAxis, GizmoControlHandlerDragCameraFovOnAxis.Pool>();
                Container.BindMemoryPool<GizmoControlHandlerDragCameraClipPlaneOnAxis, GizmoControlHandlerDragCameraClipPlaneOnAxis.Pool>();
                Container.BindMemoryPool<GizmoControlHandlerDragPositionOnAxis, GizmoControlHandlerDragPositionOnAxis.Pool>();
                Container.BindMemoryPool<GizmoControlHandlerDragScaleOnAxis, GizmoControlHandlerDragScaleOnAxis.Pool>();
                Container.BindMemoryPool<GizmoControlHandlerDragPositionOnPlane, GizmoControlHandlerDragPositionOnPlane.Pool>();
                Container.BindMemoryPool<GizmoControlHandlerDragRotationOnAxis, GizmoControlHandlerDragRotationOnAxis.Pool>();

                // The first three commands call TrySetMode with a fixed mode. The last three go to
                // the pivot, local and focus hotkey members of the same resolved handler.
                Container.BindSignalOld<EditorCommonCommands.Gizmos.Translate>()
                    .To<GizmoModeChangeHandler>(x => x.TrySetMode(Gizmo3dModes.Translate)).FromResolve();
                Container.BindSignalOld<EditorCommonCommands.Gizmos.Rotate>()
                    .To<GizmoModeChangeHandler>(x => x.TrySetMode(Gizmo3dModes.Rotate)).FromResolve();
                Container.BindSignalOld<EditorCommonCommands.Gizmos.Scale>()
                    .To<GizmoModeChangeHandler>(x => x.TrySetMode(Gizmo3dModes.Scale)).FromResolve();
                Container.BindSignalOld<EditorCommonCommands.Gizmos.Pivot>()
                    .To<GizmoModeChangeHandler>(x => x.HotkeyPivot).FromResolve();
                Container.BindSignalOld<EditorCommonCommands.Gizmos.Local>()
                    .To<GizmoModeChangeHandler>(x => x.HotkeyLocal).FromResolve();
                Container.BindSignalOld<EditorCommonCommands.Gizmos.Focus>()
                    .To<GizmoModeChangeHandler>(x => x.HotkeyFocus).FromResolve();
            }
        }
    }
}
