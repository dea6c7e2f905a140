/*
 * Colors scene objects on click, and a second click with the same mode and color removes the
 * overlay. The solid-color option's selection decides between a solid and a shadow highlight. The
 * color option opens a prompt through the signal bus, whose ChangeColor callback updates both
 * _color and the option's swatch. Every later click reads that shared _color. The clear option
 * strips both highlight types from all objects the scene manager reports.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ColorToolHandler : ObjectInteractionTool, IInitializable
    {
        const string AlphaSliderText = "Alpha";

        readonly StateManager _stateManager;
        readonly SignalBus _signalBus;

        ToolOption _clearOption;
        ToolOption _solidColorOption;
        ToolOption _colorOption;

        /// <summary>
        /// Solid mode has no separate flag; it is read from the option's selection each time it is
        /// needed.
        /// </summary>
        public bool IsSolidColorEnabled => IsOptionSelected(_solidColorOption);

        Color _color;
        readonly Color _toolOptionDefaultColor = ExplorerPlayerConstants.DefaultToolColor;

        public ColorToolHandler(
            StateManager stateManager,
            SignalBus signalBus)
        {
            _stateManager = stateManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            Type = ToolType.Color;
            RequiresFreeplayMode = RequiredFreeplayMode.Any;
            InteractionTypes = ObjectInteractions.Click;
            Icon = GetIcon("ColorToolIcon");
            UiVisibilityKey = "Tools.Color";
            // Before any prompt is answered, clicks use the default tool color, which is the same
            // value shown on the color option.
            _color = _toolOptionDefaultColor;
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

            _solidColorOption = new ToolOption();
            _solidColorOption.Icon = GetIcon("FillColorToolIcon");
            _solidColorOption.SelectionGroup = 2;
            _solidColorOption.LabelText = "Solid Color";
            _solidColorOption.ClickAction = ToggleSolidColor;

            _colorOption = new ToolOption();
            _colorOption.Icon = GetIcon("ColorBoxIcon");
            _colorOption.Tag = "Color";
            _colorOption.Color = _toolOptionDefaultColor;
            _colorOption.ClickAction = OnColorButtonClicked;

            SetToolOptions(new List<ToolOption>
            {
                _clearOption,
                _solidColorOption,
                _colorOption
            });
        }

        void ClearEffect()
        {
            var overlayTypes = new List<SceneObjectChangeData.OverlayTypes>
            {
                SceneObjectChangeData.OverlayTypes.ShadowHighlight,
                SceneObjectChangeData.OverlayTypes.SolidHighlight
            };
            // The scene manager supplies the ids of objects with either highlight type. One change
            // with OverlayType None is applied to all of them together.
            var ids = _sceneManager.GetSceneObjectsForEffectClear(overlayTypes);
            var data = new SceneObjectChangeData { OverlayType = SceneObjectChangeData.OverlayTypes.None };
            _stateManager.ApplyChange(ids, data);
        }

        void ToggleSolidColor()
        {
            if (IsSolidColorEnabled)
            {
                UnselectOption(_solidColorOption);
            }
            else
            {
                SelectOption(_solidColorOption);
            }
        }

        void OnColorButtonClicked()
        {
            // The prompt starts from the current _color with the "Alpha" label, and it reports the
            // chosen color back through ChangeColor.
            var colorChangeSignal = new PromptColorChangeSignal(_color, AlphaSliderText, ChangeColor);
            _signalBus.TryFire(colorChangeSignal);
        }

        void ChangeColor(Color color)
        {
            _color = color;
            // The swatch is kept in step with _color so the option shows the color the next click
            // will apply.
            _colorOption.Color = color;
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            if (!_isEnabled)
            {
                return;
            }

            // Non-interactable objects are ignored, and so are all clicks while the tool is
            // disabled.
            if (args.Sender.IsInteractable)
            {
                ToggleSceneObjectColor(args.Sender);
            }
        }

        void ToggleSceneObjectColor(SceneObjectView view)
        {
            var data = new SceneObjectChangeData
            {
                Id = view.Id,
                OverlayColor = _color
            };

            // The object's overlay is removed only when it already has the same type and the same
            // color. For example, with solid mode off, a shadow highlight in _color is removed,
            // but a shadow highlight in another color is recolored. With solid mode on, that
            // shadow highlight becomes solid.
            var overlayType = IsSolidColorEnabled ? SceneObjectChangeData.OverlayTypes.SolidHighlight : SceneObjectChangeData.OverlayTypes.ShadowHighlight;
            if (overlayType == SceneObjectChangeData.OverlayTypes.None
                || (overlayType == view.OverlayType && view.OverlayColor == _color))
            {
                data.OverlayType = SceneObjectChangeData.OverlayTypes.None;
            }
            else
            {
                data.OverlayType = overlayType;
            }

            // Id and OverlayColor are always sent; only OverlayType depends on the comparison
            // above.
            _stateManager.ApplyChange(data);
        }
    }
}
