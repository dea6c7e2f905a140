/*
 * Builds the Zenject bindings for the debugging overlay from one serialized Settings asset, and
 * refuses to do so outside debug builds. The handler is bound once through all of its interfaces,
 * so Zenject's initializable and tickable managers drive it. Each view is created from a prefab on
 * demand, and the settings sub-objects are bound as instances so constructors can receive them.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgDebuggingInstaller : ScriptableObjectInstaller<MgDebuggingInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Assert.That(Debug.isDebugBuild, "Tried to use mgui input gizmos in a release build");

            // BindInterfacesTo exposes the one shared instance as IMgDebuggingHandler,
            // IInitializable and ITickable, so Zenject calls Initialize and Tick on it.
            Container.BindInterfacesTo<MgDebuggingHandler>()
                .AsSingle();

            Container.BindInstance(_settings.MgDebuggingTypeLabelView);
            Container.BindInstance(_settings.MgDebuggingHandler);
            Container.BindInstance(_settings.MgDebuggingTypeHandler);

            Container.BindFactory<MgDebuggingRaycastDetailView, MgDebuggingRaycastDetailView.Factory>()
                .FromComponentInNewPrefab(_settings.MgDebuggingRaycastDetailViewPrefab);

            Container.BindFactory<MgDebuggingTypeLabelView, MgDebuggingTypeLabelView.Factory>()
                .FromComponentInNewPrefab(_settings.LabelPrefab);

            Container.BindFactory<MgDebuggingTypeRectView, MgDebuggingTypeRectView.Factory>()
                .FromComponentInNewPrefab(_settings.RectPrefab);

            // The canvas and per-type settings are passed in at Create time, and the container
            // supplies the remaining constructor arguments, such as the view factories and
            // CommonSettings.
            Container.BindFactory<MgCanvas, MgDebuggingTypeHandler.Settings, MgDebuggingTypeHandler, MgDebuggingTypeHandler.Factory>();
            Container.BindFactory<MgCanvas, MgDebuggingHandler.CanvasFactory>()
                .FromComponentInNewPrefab(_settings.CanvasPrefab).WhenInjectedInto<MgDebuggingHandler>();

        }

        [Serializable]
        public class Settings
        {
            public MgCanvas CanvasPrefab;
            public MgDebuggingTypeLabelView LabelPrefab;
            public MgDebuggingTypeRectView RectPrefab;
            public MgDebuggingTypeHandler.CommonSettings MgDebuggingTypeHandler;
            public MgDebuggingHandler.Settings MgDebuggingHandler;
            public MgDebuggingTypeLabelView.Settings MgDebuggingTypeLabelView;
            public MgDebuggingRaycastDetailView MgDebuggingRaycastDetailViewPrefab;
        }
    }
}
