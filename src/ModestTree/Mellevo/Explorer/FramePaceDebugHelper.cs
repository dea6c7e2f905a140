/*
 * A Unity component with an Enabled flag that a private disposable block turns on when it is built
 * and off when it is disposed.
 */
namespace ModestTree.Mellevo.Explorer
{
  public class FramePaceDebugHelper : UnityEngine.MonoBehaviour
  {
    private const float MaxFrameTimings = 0.1f;
    private static FramePaceDebugHelper _instance;

    internal bool Enabled;

    public static System.IDisposable Auto()
    {
      return null;
    }
    private class FramePaceBlock : System.IDisposable
    {
      readonly FramePaceDebugHelper _helper;

      public FramePaceBlock(FramePaceDebugHelper helper)
      {
        this._helper = helper;
        _helper.Enabled = true;
      }

      /// <summary>
      /// Disposing sets the flag to false whatever its value was before the block was built.
      /// </summary>
      public void Dispose()
      {
        _helper.Enabled = false;
      }
    }

    public void Update() { }
  }
}
