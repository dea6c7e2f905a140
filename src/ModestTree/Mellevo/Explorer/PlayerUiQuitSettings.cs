/*
 * Builds the quit panel as a settings list with one or two rows and turns row clicks into signals
 * on the signal bus. Construct creates the list under the given parent and fills it, so Show,
 * which forwards to that list, only works after Construct has run. The "Quit to Menu" row is added
 * only when the scene's deep link is not valid; "Quit Xplorer" is always added. Click
 * subscriptions are tied to this object, so they end when it is disposed.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Common;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer {

  public class PlayerUiQuitSettings : DisposableCollectorBase {

    private readonly PlayerUiSettingsList.Factory _settingsListFactory;
    private readonly ProductSceneSettings _sceneSettings;
    private readonly SignalBus _signalBus;
    private readonly Transform _parent;
    private PlayerUiSettingsList _quitOptions;

    public bool Show {
      get {
        return _quitOptions.Show;
      }
      set {
        _quitOptions.Show = value;
      }
    }

    public PlayerUiQuitSettings(
      PlayerUiSettingsList.Factory settingsListFactory,
      ProductSceneSettings sceneSettings,
      SignalBus signalBus,
      Transform parent
    ) {
      _settingsListFactory = settingsListFactory;
      _sceneSettings = sceneSettings;
      _signalBus = signalBus;
      _parent = parent;
    }

    [Inject]
    public void Construct() {
      _quitOptions = _settingsListFactory.Create(_parent);
      PopulateQuitOptions();
    }

    /// <summary>
    /// The owned list is disposed first, which despawns its view, before the base disposal releases
    /// the click subscriptions.
    /// </summary>
    public override void Dispose() {
      _quitOptions.Dispose();
      base.Dispose();
    }

    private void PopulateQuitOptions() {
      var rowModels = new List<PlayerUiSettingsList.ListRowModel>();

      // With a valid deep link the list ends up with a single row; without one it has two, menu
      // first.
      if (!_sceneSettings.DeepLink.Valid) {
        var quitToMenu = new PlayerUiSettingsList.ListRowModel();
        quitToMenu.Label = "Quit to Menu";
        quitToMenu.OnClicked.Subscribe(QuitToMenu).AddTo(this);
        rowModels.Add(quitToMenu);
      }

      var quitXplorer = new PlayerUiSettingsList.ListRowModel();
      quitXplorer.Label = "Quit Xplorer";
      quitXplorer.OnClicked.Subscribe(QuitExplorer).AddTo(this);
      rowModels.Add(quitXplorer);

      _quitOptions.UpdateList(rowModels);
    }

    private void QuitToMenu() {
      _signalBus.Fire(new LoadFrontendSignal(false, true, _sceneSettings.DeepLink.Valid));
    }

    private void QuitExplorer() {
      _signalBus.Fire(new QuitSignal(false));
    }

    public class Factory : PlaceholderFactory<Transform, PlayerUiQuitSettings> {
    }
  }
}
