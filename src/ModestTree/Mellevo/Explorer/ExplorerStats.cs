/*
 * Reports the number of scene objects to the stats screen. Initialize subscribes to the screen's
 * visibility stream, and each time the screen turns visible the count of
 * SceneManager.SceneObjectViews is written under the key "ObjectsCount". Hiding does nothing, and
 * the count is read only when the screen opens.
 */
using ModestTree;
using ModestTree.Common;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
  public class ExplorerStats : DisposableCollectorBase, IInitializable
  {
    private readonly StatsScreenHandler _statsScreenHandler;
    private readonly SceneManager _sceneManager;

    public ExplorerStats(
      StatsScreenHandler statsScreenHandler,
      SceneManager sceneManager)
    {
      _statsScreenHandler = statsScreenHandler;
      _sceneManager = sceneManager;
    }

    public void Initialize()
    {
      _statsScreenHandler.IsVisibleStream
        .Subscribe(OnScreenIsVisible)
        .AddTo(this);
    }

    void OnScreenIsVisible(bool isVisible)
    {
      if (isVisible)
      {
        var countString = "Total Scene Objects: " + _sceneManager.SceneObjectViews.Count.ToString();
        _statsScreenHandler.ShowStatsItem("ObjectsCount", countString, false);
      }
    }
  }
}
