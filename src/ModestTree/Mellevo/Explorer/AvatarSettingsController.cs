/*
 * Keeps the user's avatar choice (model and five colours) in step between a shared user data
 * model, every registered settings view and the portal profile. Views join through RegisterView,
 * which pushes the current values into them and routes their buttons and colour pickers back here.
 * Subscriptions made in Initialize forward later model changes to all views. StartAvatarSettings
 * loads the profile, shows the views, waits for Next or for cancellation, and then saves the
 * choice exactly once on either path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using UserProfile = ModestTree.Common.PortalHelper.UserProfile;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarSettingsController : DisposableCollectorBase, IInitializable
    {
        private readonly AsyncProcessor _asyncProcessor;
        private readonly UserDataModel _userDataModel;
        private readonly PortalHelper _portalHelper;

        /// <summary>
        /// Views that receive every broadcast. Add does not check for duplicates, so a view
        /// registered twice gets each update twice.
        /// </summary>
        private readonly List<AvatarSettingsView> _activeViews = new List<AvatarSettingsView>();
        /// <summary>
        /// Fires when Next is pressed. StartAvatarSettings awaits only its first value after the
        /// call begins.
        /// </summary>
        private readonly Subject _nextStream = new Subject();

        public AvatarSettingsController(
            AsyncProcessor asyncProcessor,
            UserDataModel userDataModel,
            PortalHelper portalHelper)
        {
            _asyncProcessor = asyncProcessor;
            _userDataModel = userDataModel;
            _portalHelper = portalHelper;
        }

        public void Initialize()
        {
            // These subscriptions end when this collector is disposed, not when a view goes. Each
            // one forwards a model change to every registered view.
            _userDataModel.SelectedModel.Subscribe(OnSelectedModelChanged).AddTo(this);
            _userDataModel.DroidEyesHumanAccessory.Subscribe(OnDroidEyesHumanAccessoryChanged).AddTo(this);
            _userDataModel.DroidBodyHumanShirt.Subscribe(OnDroidBodyHumanShirtChanged).AddTo(this);
            _userDataModel.DroidAccentHumanSuit.Subscribe(OnDroidAccentHumanSuitChanged).AddTo(this);
            _userDataModel.HumanHair.Subscribe(OnHumanHairChanged).AddTo(this);
            _userDataModel.HumanSkin.Subscribe(OnHumanSkinChanged).AddTo(this);
        }

        public void RegisterView(AvatarSettingsView view)
        {
            // The view is added to the list before it is filled, so it also receives any change
            // raised while the current values are copied in.
            _activeViews.Add(view);
            view.SetSelectedModel(_userDataModel.SelectedModel.Value);
            view.SetDroidEyesHumanAccessory(_userDataModel.DroidEyesHumanAccessory.Value);
            view.SetDroidBodyHumanShirt(_userDataModel.DroidBodyHumanShirt.Value);
            view.SetDroidAccentHumanSuit(_userDataModel.DroidAccentHumanSuit.Value);
            view.SetHumanHair(_userDataModel.HumanHair.Value);
            view.SetHumanSkin(_userDataModel.HumanSkin.Value);

            // These subscriptions are tied to the view, so they end with it rather than with
            // UnregisterView.
            view.Panel.NextButton.Events.ControlPress.Subscribe(_ => { OnNextButtonPressed(); }).AddTo(view);
            view.Panel.SelectDroidButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.DefaultDroid); }).AddTo(view);
            view.Panel.SelectHumanButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.DefaultHuman); }).AddTo(view);
            // The first droid preview and the male preview pick the same models as the droid and
            // human select buttons.
            view.Panel.ColorPickerDroid1PreviewButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.DefaultDroid); }).AddTo(view);
            view.Panel.ColorPickerDroid2PreviewButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.ZooperDroid); }).AddTo(view);
            view.Panel.ColorPickerDroid3PreviewButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.MechDroid); }).AddTo(view);
            view.Panel.ColorPickerMalePreviewButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.DefaultHuman); }).AddTo(view);
            view.Panel.ColorPickerFemalePreviewButton.Events.ControlPress.Subscribe(_ => { SetSelectedModel(UserProfile.AvatarNames.BijouMallFemale); }).AddTo(view);

            // color1 changes
            view.Color1Button.ColorChangeStream.Subscribe(OnDroidEyesHumanAccessoryButtonColorChanged).AddTo(view);
            // color2 changes
            view.Color2Button.ColorChangeStream.Subscribe(OnDroidBodyHumanShirtButtonColorChanged).AddTo(view);
            // color3 changes
            view.Color3Button.ColorChangeStream.Subscribe(OnDroidAccentHumanSuitButtonColorChanged).AddTo(view);
            // color4 changes
            view.Color4Button.ColorChangeStream.Subscribe(OnHumanHairButtonColorChanged).AddTo(view);
            // color5 changes
            view.Color5Button.ColorChangeStream.Subscribe(OnHumanSkinButtonColorChanged).AddTo(view);
        }

        public void UnregisterView(AvatarSettingsView view)
        {
            // This only stops broadcasts to the view. Its button and colour subscriptions stay
            // until the view itself disposes them.
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Shows the avatar screen, full screen with its Next button when the avatar is picked
        /// before entering; the choice is saved when Next is pressed or the screen is left.
        /// </summary>
        public async Task<bool> StartAvatarSettings(bool fullscreen, CancellationToken token)
        {
            // Loading comes first, so the views open with the stored profile rather than stale
            // values. If loading throws, no view is shown and nothing is saved.
            await LoadAvatarSettings();

            foreach (var view in _activeViews)
            {
                view.SetFullScreen(fullscreen);
                // Without full screen the Next button is hidden, so the call can then end only
                // through the token.
                view.Panel.NextButton.gameObject.SetActive(fullscreen);
                view.Show();
            }

            // Left by its token, the screen saves at once, while the user id still stands (a sign-out
            // clears it after).
            var saveOnLeave = token.Register(() => _asyncProcessor.Process(SaveAvatarSettings()));
            try
            {
                // Completes on the first Next press. If the token is cancelled first, this throws,
                // so the method only ever returns true.
                await _nextStream.Take(1).ToTask(token);
                return true;
            }
            finally
            {
                // Disposing the registration before the save check keeps the two save paths from
                // both running. If the token was already cancelled when Register ran, the callback
                // ran at once and IsCancellationRequested is true here, so there is still one
                // save.
                saveOnLeave.Dispose();
                foreach (var view in _activeViews)
                {
                    view.Hide();
                }
                // Only the Next path saves here, because the cancelled path already saved through
                // the token callback.
                if (!token.IsCancellationRequested)
                {
                    _asyncProcessor.Process(SaveAvatarSettings());
                }
            }
        }

        private async Task LoadAvatarSettings()
        {
            // Without an API URL or user id, the model keeps whatever values it already holds.
            if (string.IsNullOrEmpty(ApiHelper.ApiUrl) || string.IsNullOrEmpty(ApiHelper.UserId))
            {
                return;
            }

            var userProfile = await _portalHelper.GetUserProfile(ApiHelper.UserId);
            _userDataModel.UpdateProfile(userProfile);
        }

        private async Task SaveAvatarSettings()
        {
            // Only the URL is checked here. The values sent are read from the model at the moment
            // the save runs, not when the screen was left.
            if (string.IsNullOrEmpty(ApiHelper.ApiUrl))
            {
                return;
            }

            var avatarColors = new UserProfile.AvatarColors
            {
                DroidEyesHumanAccessory = _userDataModel.DroidEyesHumanAccessory.Value,
                DroidBodyHumanShirt = _userDataModel.DroidBodyHumanShirt.Value,
                DroidAccentHumanSuit = _userDataModel.DroidAccentHumanSuit.Value,
                HumanHair = _userDataModel.HumanHair.Value,
                HumanSkin = _userDataModel.HumanSkin.Value,
            };


            await _portalHelper.SetAvatarSettings(avatarColors, _userDataModel.SelectedModel.Value);
        }

        private void OnNextButtonPressed()
        {
            _nextStream.OnNext(Unit.Default);
        }

        private void SetSelectedModel(UserProfile.AvatarNames avatarName)
        {
            // The views are updated directly as well as through any change notification the model
            // raises, so a view may be set twice with the same model.
            _userDataModel.SelectedModel.Value = avatarName;
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetSelectedModel(avatarName);
            }
        }

        private void OnDroidEyesHumanAccessoryButtonColorChanged(IMgColorChangeArgs args)
        {
            // Changes not marked as made by the user are ignored, so only user edits are written
            // to the model and copied to the other views.
            if (!args.UserModified)
            {
                return;
            }

            _userDataModel.DroidEyesHumanAccessory.Value = args.Color;
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetDroidEyesHumanAccessory(args.Color);
            }
        }

        private void OnDroidBodyHumanShirtButtonColorChanged(IMgColorChangeArgs args)
        {
            if (!args.UserModified)
            {
                return;
            }

            _userDataModel.DroidBodyHumanShirt.Value = args.Color;
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetDroidBodyHumanShirt(args.Color);
            }
        }

        private void OnDroidAccentHumanSuitButtonColorChanged(IMgColorChangeArgs args)
        {
            if (!args.UserModified)
            {
                return;
            }

            _userDataModel.DroidAccentHumanSuit.Value = args.Color;
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetDroidAccentHumanSuit(args.Color);
            }
        }

        private void OnHumanHairButtonColorChanged(IMgColorChangeArgs args)
        {
            if (!args.UserModified)
            {
                return;
            }

            _userDataModel.HumanHair.Value = args.Color;
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetHumanHair(args.Color);
            }
        }

        private void OnHumanSkinButtonColorChanged(IMgColorChangeArgs args)
        {
            if (!args.UserModified)
            {
                return;
            }

            _userDataModel.HumanSkin.Value = args.Color;
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetHumanSkin(args.Color);
            }
        }

        /// <summary>
        /// Forwards a model value that changed anywhere, for example through UpdateProfile, to
        /// every registered view.
        /// </summary>
        private void OnSelectedModelChanged(UserProfile.AvatarNames avatarName)
        {
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetSelectedModel(avatarName);
            }
        }

        private void OnDroidEyesHumanAccessoryChanged(Color color)
        {
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetDroidEyesHumanAccessory(color);
            }
        }

        private void OnDroidBodyHumanShirtChanged(Color color)
        {
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetDroidBodyHumanShirt(color);
            }
        }

        private void OnDroidAccentHumanSuitChanged(Color color)
        {
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetDroidAccentHumanSuit(color);
            }
        }

        private void OnHumanHairChanged(Color color)
        {
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetHumanHair(color);
            }
        }

        private void OnHumanSkinChanged(Color color)
        {
            foreach (AvatarSettingsView view in _activeViews)
            {
                view.SetHumanSkin(color);
            }
        }
    }
}
