/*
 * Provides a screenshot tool with no click behavior of its own, only two options. Enable flips the
 * ScreenshotButtonEnabled reactive property. Include UI flips CaptureUi in ScreenCaptureSettings
 * and saves it at once. Both values are subscribed so that every change selects or unselects the
 * matching option. The tool is hidden when the deep link is a review link.
 */
using System;
using System.Collections.Generic;
using ModestTree.Common;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ScreenshotToolHandler : Tool, IInitializable
    {
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly ProductSceneSettings _sceneSettings;

        private ScreenCaptureSettings _screenCaptureSettings;
        private ToolOption _screenshotIncludeUiOption;
        private ToolOption _screenshotEnableOption;
        private readonly ReactiveProperty<bool> _screenshotButtonEnabled = new();
        public IReactiveProperty<bool> ScreenshotButtonEnabled => _screenshotButtonEnabled;

        public ScreenshotToolHandler(
            SavedSettingsHelper savedSettingsHelper,
            ProductSceneSettings sceneSettings)
        {
            _savedSettingsHelper = savedSettingsHelper;
            _sceneSettings = sceneSettings;
        }

        /// <summary>
        /// As a Zenject inject method, this runs after field injection, so GetIcon can use the
        /// injected icon factory.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            VisibleToolStates = ToolSceneState.Presenter | ToolSceneState.Observer | ToolSceneState.SinglePlayer | ToolSceneState.Multiplayer | ToolSceneState.ArTracking;
            Type = ToolType.Screenshot;
            Icon = GetIcon("ScreenshotIcon");
            UiVisibilityKey = "Tools.Screenshot";

            // Options must exist before the subscriptions below, because subscribing to a
            // ReactiveProperty calls back at once with the current value, and those callbacks
            // select or unselect the option fields.
            CreateOptions();

            _screenCaptureSettings = new ScreenCaptureSettings(_savedSettingsHelper);
            _screenCaptureSettings.CaptureUi.Subscribe(CaptureUiChanged).AddTo(this);
            // The subscription above has already reflected the default value. If the saved value
            // differs, the property changes here and the Include UI option follows.
            _screenCaptureSettings.ReadFromPlayerPrefs();

            // Fires at once with false, so the Enable option starts unselected.
            ScreenshotButtonEnabled.Subscribe(ScreenshotButtonEnabledChanged).AddTo(this);
        }

        private void CreateOptions()
        {
            _screenshotEnableOption = new ToolOption();
            _screenshotEnableOption.Icon = GetIcon("ScreenshotIcon");
            // Groups 0 and 1 differ, so both options can be selected at the same time.
            _screenshotEnableOption.SelectionGroup = 0;
            _screenshotEnableOption.LabelText = "Enable";
            _screenshotEnableOption.ClickAction = ToggleScreenshotButton;

            _screenshotIncludeUiOption = new ToolOption();
            _screenshotIncludeUiOption.Icon = GetIcon("ScreenshotPlayerUiIcon");
            _screenshotIncludeUiOption.SelectionGroup = 1;
            _screenshotIncludeUiOption.LabelText = "Include UI";
            _screenshotIncludeUiOption.ClickAction = ToggleCaptureUi;

            var toolOptions = new List<ToolOption>()
            {
                _screenshotEnableOption,
                _screenshotIncludeUiOption
            };

            SetToolOptions(toolOptions);
        }

        private void ToggleScreenshotButton()
        {
            // The subscription made in Initialize turns this flip into a select or unselect of the
            // Enable option.
            _screenshotButtonEnabled.Value = !_screenshotButtonEnabled.Value;
        }

        private void ToggleCaptureUi()
        {
            _screenCaptureSettings.CaptureUi.Value = !_screenCaptureSettings.CaptureUi.Value;
            _screenCaptureSettings.SaveToPlayerPrefs();
        }

        private void ScreenshotButtonEnabledChanged(bool buttonIsEnabled)
        {
            if (buttonIsEnabled)
            {
                SelectOption(_screenshotEnableOption);
            }
            else
            {
                UnselectOption(_screenshotEnableOption);
            }
        }

        private void CaptureUiChanged(bool captureUi)
        {
            if (captureUi)
            {
                SelectOption(_screenshotIncludeUiOption);
            }
            else
            {
                UnselectOption(_screenshotIncludeUiOption);
            }
        }

        public override bool IsVisible()
        {
            return !_sceneSettings.DeepLink.IsReviewLink;
        }

        /// <summary>
        /// Empty, so selecting or deselecting the tool leaves both options and the button state as
        /// they are.
        /// </summary>
        public override void OnSelected()
        {

        }

        public override void OnDeselected()
        {

        }
    }
}
