/*
 * Puts a colored see-through overlay on scene objects clicked while the tool is enabled. The
 * chosen color's RGB becomes the overlay color and its alpha is mapped onto an opacity range;
 * clicking an object that already has exactly this overlay removes it. The color option asks for a
 * new color through PromptColorChangeSignal and receives it in ChangeColor. The clear option
 * removes overlays from every object SceneManager reports as overlaid, in one change.
 */
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using System;

namespace ModestTree.Mellevo.Explorer
{
  public class XRayToolHandler : ObjectInteractionTool, IInitializable
  {
    /// <summary>
    /// Opacity is Lerp(0.01, 1, alpha of the chosen color), so even an alpha of 0 gives an opacity
    /// of 0.01.
    /// </summary>
    private const float _toolXrayOpacityMin = 0.01f;
    private const float _toolXrayOpacityMax = 1.0f;

    private readonly StateManager _stateManager;
    private readonly SignalBus _signalBus;

    private Color _xRayColor;
    private readonly Color _toolOptionDefaultColor = ExplorerPlayerConstants.DefaultToolColor;

    private ToolOption _clearOption;
    private ToolOption _colorOption;

    public XRayToolHandler(StateManager stateManager, SignalBus signalBus)
    {
      _stateManager = stateManager;
      _signalBus = signalBus;
    }

    public void Initialize()
    {
      Type = ToolType.XRay;
      RequiresFreeplayMode = RequiredFreeplayMode.Any;
      InteractionTypes = ObjectInteractions.Click;
      Icon = GetIcon("XRayToolIcon");
      UiVisibilityKey = "Tools.Xray";
      _xRayColor = _toolOptionDefaultColor;
      // A starting alpha of 0.3 gives an opacity of 0.01 + 0.99 × 0.3 = 0.307. The color option's
      // swatch keeps the default color's own alpha until a color is chosen.
      _xRayColor.a = 0.3f;
      CreateOptions();
      SetupObjectInteractions();
      SetupObjectInteractivity();
    }

    void CreateOptions()
    {
      _clearOption = new ToolOption();
      _clearOption.Icon = GetIcon("ClearEffectsToolIcon");
      _clearOption.SelectionGroup = -1;
      _clearOption.ClickAction = ClearEffect;

      _colorOption = new ToolOption();
      _colorOption.Icon = GetIcon("ColorBoxIcon");
      _colorOption.Tag = "Color";
      _colorOption.Color = _toolOptionDefaultColor;
      _colorOption.ClickAction = OnColorButtonClicked;

      var toolOptions = new List<ToolOption>();
      toolOptions.Add(_clearOption);
      toolOptions.Add(_colorOption);

      SetToolOptions(toolOptions);
    }

    void ClearEffect()
    {
      var xrayIds = _sceneManager.GetSceneObjectsForEffectClear(SceneObjectChangeData.OverlayTypes.Overlay);
      var data = new SceneObjectChangeData()
      {
        OverlayType = SceneObjectChangeData.OverlayTypes.None
      };

      _stateManager.ApplyChange(xrayIds, data, true);
    }

    void OnColorButtonClicked()
    {
      // TryFire sends the signal only if it is declared on the SignalBus and does not throw
      // otherwise. The prompt starts from the current color and labels the alpha channel
      // "Opacity".
      _signalBus.TryFire(new PromptColorChangeSignal(_xRayColor, "Opacity", ChangeColor));
    }

    void ChangeColor(Color color)
    {
      // Only later clicks use the new color; overlays already applied keep theirs.
      _xRayColor = color;
      _colorOption.Color = color;
    }

    protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
    {
      if (!_isEnabled)
      {
        return;
      }

      if (args.Sender.IsInteractable)
      {
        ToggleSceneObjectXRay(args.Sender);
      }
    }

    void ToggleSceneObjectXRay(SceneObjectView view)
    {
      // Selection moves to the clicked object after every other selection is cleared.
      ClearSelection();
      view.IsSelected = true;

      var data = new SceneObjectChangeData();
      data.Id = view.Id;
      data.OverlayType = SceneObjectChangeData.OverlayTypes.Overlay;
      // The overlay color is passed with alpha 1, while the chosen alpha is carried as Opacity
      // instead.
      data.OverlayColor = _xRayColor.ChangeAlpha(1f);
      data.Opacity = Mathf.Lerp(_toolXrayOpacityMin, _toolXrayOpacityMax, _xRayColor.a);

      // turn off if this, alpha, and overlay type are all the same
      if (view.OverlayType == SceneObjectChangeData.OverlayTypes.Overlay &&
        Mathf.Approximately(view.OverlayColor.r, _xRayColor.r) &&
        Mathf.Approximately(view.OverlayColor.g, _xRayColor.g) &&
        Mathf.Approximately(view.OverlayColor.b, _xRayColor.b) &&
        Mathf.Approximately(view.Opacity, Mathf.Lerp(_toolXrayOpacityMin, _toolXrayOpacityMax, _xRayColor.a)))
      {
        // A repeat click with an unchanged color matches and turns the overlay off. For example,
        // alpha 0.3 stores an opacity of 0.307, which the second click compares equal within
        // Mathf.Approximately. Any change of RGB or alpha re-applies the overlay instead.
        data.OverlayType = SceneObjectChangeData.OverlayTypes.None;
      }

      _stateManager.ApplyChange(data, true);
    }
  }
}
