/*
 * Declares the explorer's message types. The Zenject.Signal subclasses carry at most one value:
 * the selected tool type, an on/off flag or a teleport pattern. The plain classes are payloads,
 * some of which pair a value with a callback so the listener can hand a choice back to whoever
 * sent them.
 */
using ModestTree;
using ModestTree.DorriZa;

namespace ModestTree.Mellevo.Explorer
{
  public class CurrentToolSignal : Zenject.Signal<CurrentToolSignal, Tool.ToolType> { }

  public class PlaceBeaconEnabledSignal : Zenject.Signal<PlaceBeaconEnabledSignal, bool> { }

  public class BeaconLightsEnabledSignal : Zenject.Signal<BeaconLightsEnabledSignal, bool> { }
  public class RemoveBeaconSignal : Zenject.Signal<RemoveBeaconSignal> { }

  public class GroupTeleportEnabledSignal : Zenject.Signal<GroupTeleportEnabledSignal, bool> { }
  public class GroupTeleportTypeSignal : Zenject.Signal<GroupTeleportTypeSignal, GroupTeleportClientHandler.TeleportPatterns> { }

  // signal that toast handler listens for to show toast
  public class PlayerNotificationSignal
  {
    public ToastHandler.Types Type;
    public string TitleText;
    public string MessageText;

    /// <summary>
    /// MessageText defaults to null, so a notification can be sent with a title only.
    /// </summary>
    public PlayerNotificationSignal(ToastHandler.Types type, string titleText, string messageText = null)
    {
      Type = type;
      TitleText = titleText;
      MessageText = messageText;
    }
  }

  /// <summary>
  /// Carries the color the prompt starts from, the label shown for its alpha channel, and the
  /// callback that receives the chosen color; XRayToolHandler sends it with "Opacity" and its
  /// ChangeColor method.
  /// </summary>
  public class PromptColorChangeSignal
  {
    public UnityEngine.Color Color { get; private set; }
    public string AlphaText { get; private set; }
    public System.Action<UnityEngine.Color> Callback { get; private set; }

    public PromptColorChangeSignal(UnityEngine.Color color, string alphaText, System.Action<UnityEngine.Color> callback)
    {
      Color = color;
      AlphaText = alphaText;
      Callback = callback;
    }
  }

  /// <summary>
  /// Same pattern for a slider: Value is the starting position and Callback receives the value that
  /// is picked.
  /// </summary>
  public class ShowLineSliderSignal
  {
    public float Value { get; private set; }
    public System.Action<float> Callback { get; private set; }

    public ShowLineSliderSignal(float value,System.Action<float> callback)
    {
      Value = value;
      Callback = callback;
    }
  }

  public class HideLineSliderSignal { }

  public class FocusSignal { }
}
