/*
 * Sets up freehand drawing. DrawManager is a single instance, and an empty "Drawing" scene object
 * serves both as parent of the pooled DrawShape line renderers and, by the id "DrawingGroup", as
 * an injectable Transform. DrawManager receives the root GameObject itself, and MouseDrawHandler
 * gets a MouseDrawGridView built from the draw panel prefab.
 */
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace  ModestTree.Mellevo.Explorer
{
  [CreateAssetMenu(fileName = "ExplorerDrawInstaller", menuName = "Installers/Explorer/DrawInstaller")]
  public class ExplorerDrawInstaller : ScriptableObjectInstaller<ExplorerDrawInstaller>
  {
    [SerializeField]
    private Settings _settings = null;

    [System.Serializable]
    public class Settings
    {
      public LineRenderer LineRendererPrefab;
      public DrawShape.Settings ShapeSettings;
      public DrawManager.Settings DrawSettings;

      public MouseDrawHandler.Settings MouseDrawSettings;
      public GameObject drawPanelPrefab;
    }

    public override void InstallBindings()
    {
      Container.BindInterfacesAndSelfTo<DrawManager>().AsSingle();

      var drawGroupView = Container.CreateEmptyGameObject("Drawing");
      Container.BindInstance(drawGroupView.transform).WithId("DrawingGroup");

      Container.BindMemoryPool<DrawShape, DrawShape.Pool>()
        .FromComponentInNewPrefab(_settings.LineRendererPrefab)
        .UnderTransform(drawGroupView.transform);

      Container.BindInstance(_settings.DrawSettings).AsSingle();
      Container.BindInstance(_settings.MouseDrawSettings).AsSingle();
      // ShapeSettings reach only DrawShape, while DrawSettings and MouseDrawSettings can be
      // injected into any class.
      Container.BindInstance(_settings.ShapeSettings).WhenInjectedInto<DrawShape>();
      Container.Bind<GameObject>().FromInstance(drawGroupView).WhenInjectedInto<DrawManager>();
      Container.Bind<MouseDrawGridView>().FromComponentInNewPrefab(_settings.drawPanelPrefab, "DrawPanelGridView").WhenInjectedInto<MouseDrawHandler>();
    }
  }
}
