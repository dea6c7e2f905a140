/*
 * Lets the user pick a colour and click parts to add or remove a glow overlay. Initialize sets the
 * tool properties and the starting colour, builds the clear and colour options, then sets up click
 * handling. The colour prompt writes its result back through ChangeColor into _glowColor, and each
 * click reads that field: its RGB becomes the overlay colour at full alpha and its alpha becomes
 * the intensity. The clear option resets every part the scene manager returns for the glow overlay
 * type.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Click tool that toggles a glow overlay; the alpha of the chosen colour sets the intensity,
    /// not the transparency.
    /// </summary>
    public class GlowToolHandler : ObjectInteractionTool, IInitializable
    {
        const float _toolGlowIntensityMin = 0;
        /// <summary>
        /// Alpha 0 to 1 maps to intensity 0 to 10; the starting alpha of 0.1 gives intensity 1.
        /// </summary>
        const float _toolGlowIntensityMax = 10;

        const string IntensitySliderText = "Intensity";

        readonly StateManager _stateManager;
        readonly SignalBus _signalBus;

        ToolOption _clearOption;
        ToolOption _colorOption;
        Color _glowColor;

        readonly Color _toolOptionDefaultColor = ExplorerPlayerConstants.DefaultToolColor;

        public GlowToolHandler(StateManager stateManager, SignalBus signalBus)
        {
            _stateManager = stateManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            Type = ToolType.Glow;
            RequiresFreeplayMode = RequiredFreeplayMode.Any;
            InteractionTypes = ObjectInteractions.Click;
            Icon = GetIcon("GlowToolIcon");
            UiVisibilityKey = "Tools.Glow";
            _glowColor = _toolOptionDefaultColor;
            // The alpha is set only on _glowColor; the option swatch is given the unchanged
            // default colour, so the two differ in alpha until the first ChangeColor.
            _glowColor.a = 0.1f;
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

            SetToolOptions(new List<ToolOption>
            {
                _clearOption,
                _colorOption
            });
        }

        void ClearEffect()
        {
            // Only glow overlays are cleared, so colour overlays from other tools stay.
            var ids = _sceneManager.GetSceneObjectsForEffectClear(SceneObjectChangeData.OverlayTypes.Glow);
            var data = new SceneObjectChangeData { OverlayType = SceneObjectChangeData.OverlayTypes.None };
            _stateManager.ApplyChange(ids, data);
        }

        void OnColorButtonClicked()
        {
            // The prompt opens on the current glow colour with its alpha, so the slider starts at
            // the current intensity; the chosen colour comes back through ChangeColor.
            var colorChangeSignal = new PromptColorChangeSignal(_glowColor, IntensitySliderText, ChangeColor);
            _signalBus.TryFire(colorChangeSignal);
        }

        void ChangeColor(Color color)
        {
            _glowColor = color;
            _colorOption.Color = color;
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            // Click events reach this handler even when the tool is not the active one, so nothing
            // happens unless it is enabled.
            if (!_isEnabled)
            {
                return;
            }

            if (args.Sender.IsInteractable)
            {
                ToggleSceneObjectGlow(args.Sender);
            }
        }

        void ToggleSceneObjectGlow(SceneObjectView view)
        {
            // The clicked part becomes the only selected part before its overlay changes.
            ClearSelection();
            view.IsSelected = true;

            // Alpha moves out of the colour into Intensity: an alpha of 0.35 gives an overlay
            // colour with alpha 1 and an intensity of 3.5.
            var data = new SceneObjectChangeData
            {
                Id = view.Id,
                OverlayType = SceneObjectChangeData.OverlayTypes.Glow,
                OverlayColor = ColorUtil.ChangeAlpha(_glowColor, 1.0f),
                Intensity = Mathf.Lerp(_toolGlowIntensityMin, _toolGlowIntensityMax, _glowColor.a)
            };

            //Treat lerping over a target effect with the same color as meaning we want to turn that effect off.
            if (view.OverlayType == SceneObjectChangeData.OverlayTypes.Glow
                && Mathf.Approximately(view.OverlayColor.r, _glowColor.r)
                && Mathf.Approximately(view.OverlayColor.g, _glowColor.g)
                && Mathf.Approximately(view.OverlayColor.b, _glowColor.b)
                && Mathf.Approximately(Mathf.Lerp(_toolGlowIntensityMin, _toolGlowIntensityMax, _glowColor.a), view.Intensity))
            {
                // RGB is compared channel by channel because the stored overlay colour has alpha 1
                // and could not match _glowColor as a whole; a different colour or intensity
                // replaces the glow instead of removing it.
                data.OverlayType = SceneObjectChangeData.OverlayTypes.None;
            }

            _stateManager.ApplyChange(data);
        }
    }
}
