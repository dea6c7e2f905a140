/*
 * Owns the settings screen: Reinitialize creates six content panels in the view's content
 * container and a nav bar in its nav container, then listens to the nav bar's selection. Every
 * selection change, whether from the nav bar or from SetNavigation, goes through one handler that
 * shows the matching panel and hides the rest. SetNavigation and the handler need Reinitialize to
 * have run first, since they use the nav bar, view and panels it sets. Dispose uses null checks,
 * so it also works when Reinitialize was never called.
 */
using System;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using static ModestTree.Mellevo.Explorer.PlayerUiSettings;
using static ModestTree.Mellevo.Explorer.PlayerUiSettingsNavBar;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer {
  public class PlayerUiSettingsController : DisposableCollectorBase {

    private readonly PlayerUiMultiplayerSettings.Factory _multiplayerSettingsFactory;
    private readonly PlayerUiCameraSettings.Factory _cameraSettingsFactory;
    private readonly PlayerUiSettingsNavBar.Factory _settingsNavBarFactory;
    private readonly PlayerUiInviteSettings.Factory _inviteSettingFactory;
    private readonly PlayerUiVoiceSettings.Factory _voiceSettingsFactory;
    private readonly PlayerUiQuitSettings.Factory _quitSettingsFactory;
    private readonly PlayerUiLessonList.Factory _lessonListFactory;

    private PlayerUiSettingsView _view;

    private PlayerUiLessonList _lessonList;
    private PlayerUiMultiplayerSettings _multiplayerSettings;
    private PlayerUiInviteSettings _invitesSettings;
    private PlayerUiCameraSettings _cameraSettings;
    private PlayerUiVoiceSettings _voiceSettings;
    private PlayerUiQuitSettings _quitSettings;
    private PlayerUiSettingsNavBar _settingsNavBar;

    public PlayerUiSettingsController(
      PlayerUiMultiplayerSettings.Factory multiplayerSettingsFactory,
      PlayerUiCameraSettings.Factory cameraSettingsFactory,
      PlayerUiSettingsNavBar.Factory settingsNavBarFactory,
      PlayerUiInviteSettings.Factory inviteSettingsFactory,
      PlayerUiVoiceSettings.Factory voiceSettingsFactory,
      PlayerUiQuitSettings.Factory quitSettingsFactory,
      PlayerUiLessonList.Factory lessonListFactory
    ) {
      _multiplayerSettingsFactory = multiplayerSettingsFactory;
      _cameraSettingsFactory = cameraSettingsFactory;
      _settingsNavBarFactory = settingsNavBarFactory;
      _inviteSettingFactory = inviteSettingsFactory;
      _voiceSettingsFactory = voiceSettingsFactory;
      _quitSettingsFactory = quitSettingsFactory;
      _lessonListFactory = lessonListFactory;
    }
    /// <summary>
    /// Each panel disposes its own list and view; the base call then ends the nav bar subscription.
    /// </summary>
    public override void Dispose() {
      _lessonList?.Dispose();
      _multiplayerSettings?.Dispose();
      _invitesSettings?.Dispose();
      _cameraSettings?.Dispose();
      _voiceSettings?.Dispose();
      _quitSettings?.Dispose();
      _settingsNavBar?.Dispose();
      base.Dispose();
    }

    public void Reinitialize(PlayerUiSettingsView view, Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest) {
      _view = view;

      // Only the lesson list takes the manifest and lesson key; the other panels need just the
      // parent transform.
      _lessonList = _lessonListFactory.Create(_view.SettingsContentContainer.RectTransform, projectManifest, lessonAssetKey);
      _multiplayerSettings = _multiplayerSettingsFactory.Create(_view.SettingsContentContainer.RectTransform);
      _invitesSettings = _inviteSettingFactory.Create(_view.SettingsContentContainer.RectTransform);
      _cameraSettings = _cameraSettingsFactory.Create(_view.SettingsContentContainer.RectTransform);
      _voiceSettings = _voiceSettingsFactory.Create(_view.SettingsContentContainer.RectTransform);
      _quitSettings = _quitSettingsFactory.Create(_view.SettingsContentContainer.RectTransform);
      _settingsNavBar = _settingsNavBarFactory.Create(_view.SettingsNavBarContainer.RectTransform);

      // This comes after all panels exist because the handler sets Show on every one of them.
      _settingsNavBar.CurrentSelectedNavType.Subscribe(OnSettingsNavBarSelectionChanged).AddTo(this);
    }

    public void SetNavigation(NavButton page) {
      // Writing the value routes through the subscription made in Reinitialize, so visibility and
      // title update the same way as a nav bar click.
      _settingsNavBar.CurrentSelectedNavType.Value = page;
    }

    /// <summary>
    /// Example: Voice hides the no-content message and shows only the voice panel; None shows the
    /// message and hides all six panels. The title comes from the nav bar's display name for the
    /// current setting.
    /// </summary>
    private void OnSettingsNavBarSelectionChanged(NavButton navButton) {
      _view.NoSettingsContentMessage.gameObject.SetActive(navButton == NavButton.None);
      _view.SettingsPanelTitle.Text = _settingsNavBar.GetCurrentSettingDisplayName();

      _lessonList.Show = navButton == NavButton.Lessons;
      _multiplayerSettings.Show = navButton == NavButton.Multiplayer;
      _invitesSettings.Show = navButton == NavButton.Invites;
      _cameraSettings.Show = navButton == NavButton.Camera;
      _voiceSettings.Show = navButton == NavButton.Voice;
      _quitSettings.Show = navButton == NavButton.Quit;
    }

    public class Factory : PlaceholderFactory<PlayerUiSettingsController> {
    }
  }
}
