/*
 * Shows a two-row list for choosing the voice method, push-to-talk or always on. A click only
 * writes the choice to the player settings model; the highlight is driven from the model's
 * VoipMethod, so a change from any source re-marks the rows. Each row's Data holds the Method it
 * stands for, which UpdateRowHighlight casts back to compare with the current value.
 */
using System.Collections.Generic;
using ModestTree;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer {
  public class PlayerUiVoiceSettings : DisposableCollectorBase {

    private readonly PlayerUiSettingsList.Factory _settingsListFactory;
    private readonly PlayerSettingsModel _playerSettingsModel;
    private readonly Transform _parent;
    private PlayerUiSettingsList _voiceOptions;

    private readonly List<PlayerUiSettingsList.ListRowModel> _voiceOptionModels = new List<PlayerUiSettingsList.ListRowModel>();

    public bool Show {
      get {
        return _voiceOptions.Show;
      }
      set {
        _voiceOptions.Show = value;
      }
    }

    public PlayerUiVoiceSettings(
      PlayerUiSettingsList.Factory settingsListFactory,
      PlayerSettingsModel playerSettingsModel,
      Transform parent
    ) {
      _settingsListFactory = settingsListFactory;
      _playerSettingsModel = playerSettingsModel;
      _parent = parent;
    }

    [Inject]
    public void Construct() {
      _voiceOptions = _settingsListFactory.Create(_parent);
      PopulateVoiceOptions();

      // This subscription comes after the rows are built so the highlight pass finds both models
      // in the list.
      _playerSettingsModel.VoipMethod.Subscribe(_ => UpdateRowHighlight());
    }

    public override void Dispose() {
      _voiceOptions.Dispose();
      base.Dispose();
    }

    private void PopulateVoiceOptions() {
      // Clearing first stops the model list from holding the same rows twice if it is filled
      // again.
      _voiceOptionModels.Clear();

      var pttRow = new PlayerUiSettingsList.ListRowModel();
      pttRow.Data = PlayerSettingsModel.Method.PushToTalk;
      pttRow.Label = "Push to Talk";
      pttRow.OnClicked.Subscribe(PushToTalkSelected).AddTo(this);
      _voiceOptionModels.Add(pttRow);

      var alwaysOnRow = new PlayerUiSettingsList.ListRowModel();
      alwaysOnRow.Data = PlayerSettingsModel.Method.AlwaysOn;
      alwaysOnRow.Label = "Always On";
      alwaysOnRow.OnClicked.Subscribe(AlwaysOnSelected).AddTo(this);
      _voiceOptionModels.Add(alwaysOnRow);

      _voiceOptions.UpdateList(_voiceOptionModels);
    }

    /// <summary>
    /// No highlight is set here; it changes when the model's VoipMethod emits the new value.
    /// </summary>
    private void PushToTalkSelected() {
      _playerSettingsModel.SetVoipMethod(PlayerSettingsModel.Method.PushToTalk);
    }

    private void AlwaysOnSelected() {
      _playerSettingsModel.SetVoipMethod(PlayerSettingsModel.Method.AlwaysOn);
    }

    private void UpdateRowHighlight() {
      foreach (var model in _voiceOptionModels) {
        // Example: with VoipMethod AlwaysOn, the push-to-talk row gets IsSelected false and the
        // always-on row true, and each bound row view shows or hides its highlight to match.
        var row = (PlayerSettingsModel.Method) model.Data;
        model.IsSelected = row == _playerSettingsModel.VoipMethod.Value;
      }
    }

    public class Factory : PlaceholderFactory<Transform, PlayerUiVoiceSettings> {
    }
  }
}
