/*
 * Sets up freehand drawing. It binds DrawManager and creates a "Drawing" scene object that parents
 * the pooled line shapes. It also registers a serializer for shape data and gives MouseDrawHandler
 * a depth shader and a camera built from a prefab. Most bindings are scoped with WhenInjectedInto
 * or an id, so the common GameObject, Transform, Shader and Camera types reach only the intended
 * class.
 */
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "ExplorerDrawInstaller", menuName = "Installers/Explorer/DrawInstaller")]
    public class ExplorerDrawInstaller : ScriptableObjectInstaller<ExplorerDrawInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<DrawManager>().AsSingle();

            var drawingGroup = Container.CreateEmptyGameObject("Drawing");
            // Registers DrawShapeData with its serializer under a name and a fixed numeric id.
            Container.InstallSerializer<DrawShapeData, DrawShapeData.Serializer>("DrawShapeData", 546987136);
            // Bound with the "DrawingGroup" id, so consumers must request it with that id; an
            // unlabelled Transform request will not match it.
            Container.BindInstance(drawingGroup.transform).WithId("DrawingGroup");
            Container.BindMemoryPool<DrawShape, DrawShape.Pool>()
                .FromComponentInNewPrefab(_settings.LineRendererPrefab)
                .UnderTransform(drawingGroup.transform);


            Container.Bind<Shader>().FromInstance(_settings.DepthRenderShader).AsCached().WhenInjectedInto<MouseDrawHandler>();
            // AsCached makes the camera prefab instantiate once on first resolve, and later
            // MouseDrawHandler injections reuse that instance.
            Container.Bind<Camera>().FromComponentInNewPrefab(_settings.DepthRenderCameraPrefab)
                .WithGameObjectName("DepthRenderCamera").AsCached().WhenInjectedInto<MouseDrawHandler>();

            Container.BindInstance(_settings.DrawSettings).AsSingle();
            Container.BindInstance(_settings.MouseDrawSettings).AsSingle();

            // The shape settings reach only DrawShape instances, which include every pooled shape.
            Container.BindInstance(_settings.ShapeSettings).WhenInjectedInto<DrawShape>();
            Container.Bind<GameObject>().FromInstance(drawingGroup).WhenInjectedInto<DrawManager>();
        }

        [System.Serializable]
        public class Settings
        {
            public LineRenderer LineRendererPrefab;
            public Camera DepthRenderCameraPrefab;
            public Shader DepthRenderShader;
            public DrawShape.Settings ShapeSettings;
            public DrawManager.Settings DrawSettings;
            public MouseDrawHandler.Settings MouseDrawSettings;
        }
    }
}
