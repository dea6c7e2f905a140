/*
 * Builds an avatar customisation screen and keeps its previews in step with the chosen avatar and
 * colours. Construct spawns the panel, wraps each of the five colour pickers in a colour button,
 * saves the root container's layout, hides the panel and registers with the controller.
 * SetSelectedModel switches which checks, outlines, preview buttons and colour rows are visible
 * for a droid or human avatar. Five colour setters each push one colour into every preview image
 * that uses that channel and into the matching button. SetFullScreen toggles between a stretched
 * layout and the saved one.
 */
using ModestTree;
using ModestTree.Common.PortalHelper;
using ModestTree.Frontend;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;
using UserProfile = ModestTree.Common.PortalHelper.UserProfile;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarSettingsView : DisposableCollectorBase
    {
        private readonly AvatarSettingsController _controller;
        private readonly MgColorButton.Factory _colorButtonFactory;
        private readonly RectTransform _rootTransform;
        private readonly IUiPrefabFactory _uiFactory;

        /// <summary>
        /// Root container layout captured once in Construct; SetFullScreen(false) restores it.
        /// </summary>
        private RectLocals _rootContainerOriginalLocals;

        public AvatarSettingsView(
            AvatarSettingsController controller,
            MgColorButton.Factory colorButtonFactory,
            RectTransform rootTransform,
            IUiPrefabFactory uiFactory)
        {
            _controller = controller;
            _colorButtonFactory = colorButtonFactory;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        [Inject]
        public void Construct()
        {
            Panel = _uiFactory.Spawn<AvatarSettingsScreenView>(_rootTransform);
            Panel.Root.RectTransform.FillToParent();

            // The Next button starts hidden.
            Panel.NextButton.gameObject.SetActive(false);

            // Each picker slot gets a Decorated colour button with a 600 wide by 680 high picker
            // window; buttons 1 to 5 match the five colour channels set below.
            Color1Button = _colorButtonFactory.Create(
                Panel.Color1Picker, MgColorButton.ColorPickerType.Decorated);
            Color1Button.ColorPickerWindowHeight = 680;
            Color1Button.ColorPickerWindowWidth = 600;

            Color2Button = _colorButtonFactory.Create(
                Panel.Color2Picker, MgColorButton.ColorPickerType.Decorated);
            Color2Button.ColorPickerWindowHeight = 680;
            Color2Button.ColorPickerWindowWidth = 600;

            Color3Button = _colorButtonFactory.Create(
                Panel.Color3Picker, MgColorButton.ColorPickerType.Decorated);
            Color3Button.ColorPickerWindowHeight = 680;
            Color3Button.ColorPickerWindowWidth = 600;

            Color4Button = _colorButtonFactory.Create(
                Panel.Color4Picker, MgColorButton.ColorPickerType.Decorated);
            Color4Button.ColorPickerWindowHeight = 680;
            Color4Button.ColorPickerWindowWidth = 600;

            Color5Button = _colorButtonFactory.Create(
                Panel.Color5Picker, MgColorButton.ColorPickerType.Decorated);
            Color5Button.ColorPickerWindowHeight = 680;
            Color5Button.ColorPickerWindowWidth = 600;

            // Taken before any SetFullScreen(true), so it holds the prefab's own layout.
            _rootContainerOriginalLocals = Panel.RootContainer.RectTransform.GetLocals();

            Hide();
            _controller.RegisterView(this);
        }

        /// <summary>
        /// Panel and the five buttons are set only in Construct.
        /// </summary>
        public AvatarSettingsScreenView Panel { get; private set; }
        public MgColorButton Color1Button { get; private set; }
        public MgColorButton Color2Button { get; private set; }
        public MgColorButton Color3Button { get; private set; }
        public MgColorButton Color4Button { get; private set; }
        public MgColorButton Color5Button { get; private set; }

        public override void Dispose()
        {
            _controller.UnregisterView(this);

            if (Panel != null && Panel.Root != null)
            {
                GameObject.Destroy(Panel.Root.gameObject);
            }

            base.Dispose();
        }

        public void Show()
        {
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Works at two levels: the family flags switch the shared selection checks, outlines and
        /// colour picker preview buttons, while exact matches switch per-avatar checks and
        /// outlines. For Droid2, isDroidAvatar is true, so all three droid preview buttons show and
        /// the male and female ones hide, but only the Droid2 checks and outline turn on; rows 4
        /// and 5 hide and the labels read Eyes, Body and Accent.
        /// </summary>
        public void SetSelectedModel(
            UserProfile.AvatarNames avatar)
        {
            var isDroidAvatar = avatar == UserProfile.AvatarNames.Droid1
                || avatar == UserProfile.AvatarNames.Droid2
                || avatar == UserProfile.AvatarNames.Droid3;

            var isHumanAvatar = avatar == UserProfile.AvatarNames.Male1
                || avatar == UserProfile.AvatarNames.Female1;

            Panel.SelectDroidPreviewCheck.gameObject.SetActive(
                isDroidAvatar);
            Panel.SelectDroidPreviewOutline.gameObject.SetActive(
                isDroidAvatar);

            Panel.SelectHumanPreviewCheck.gameObject.SetActive(
                isHumanAvatar);
            Panel.SelectHumanPreviewOutline.gameObject.SetActive(
                isHumanAvatar);

            Panel.ColorPickerDroid1PreviewButton.gameObject.SetActive(
                isDroidAvatar);
            Panel.ColorPickerDroid2PreviewButton.gameObject.SetActive(
                isDroidAvatar);
            Panel.ColorPickerDroid3PreviewButton.gameObject.SetActive(
                isDroidAvatar);
            Panel.ColorPickerMalePreviewButton.gameObject.SetActive(
                isHumanAvatar);
            Panel.ColorPickerFemalePreviewButton.gameObject.SetActive(
                isHumanAvatar);

            Panel.ColorPickerDroid1PreviewCheck.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Droid1);
            Panel.ColorPickerDroid2PreviewCheck.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Droid2);
            Panel.ColorPickerDroid3PreviewCheck.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Droid3);
            Panel.ColorPickerMalePreviewCheck.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Male1);
            Panel.ColorPickerFemalePreviewCheck.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Female1);

            Panel.Droid1PreviewOutline.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Droid1);
            Panel.Droid2PreviewOutline.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Droid2);
            Panel.Droid3PreviewOutline.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Droid3);
            Panel.MalePreviewOutline.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Male1);
            Panel.FemalePreviewOutline.gameObject.SetActive(
                avatar == UserProfile.AvatarNames.Female1);

            // When the avatar is neither droid nor human, both flags are false: every family
            // element and every exact check is hidden, and labels and rows 4 and 5 keep their
            // previous state.
            if (isHumanAvatar)
            {
                Panel.Color4Panel.gameObject.SetActive(true);
                Panel.Color5Panel.gameObject.SetActive(true);

                Panel.Color1Label.Text = "Accessory";
                Panel.Color2Label.Text = "Shirt";
                Panel.Color3Label.Text = "Suit";
                Panel.Color4Label.Text = "Hair";
                Panel.Color5Label.Text = "Skin tone";
            }
            else if (isDroidAvatar)
            {
                Panel.Color4Panel.gameObject.SetActive(false);
                Panel.Color5Panel.gameObject.SetActive(false);

                // Labels 4 and 5 are left as they were because their rows are hidden.
                Panel.Color1Label.Text = "Eyes";
                Panel.Color2Label.Text = "Body";
                Panel.Color3Label.Text = "Accent";
            }
        }

        /// <summary>
        /// Channel 1 is shared: droid eyes and human accessory take the same colour. It is written
        /// to both the selection previews and the picker previews for all five avatars, then to
        /// Color1Button.
        /// </summary>
        public void SetDroidEyesHumanAccessory(Color color)
        {
            Panel.SelectPreviewDroid1Eyes.Color = color;
            Panel.SelectPreviewDroid2Eyes.Color = color;
            Panel.SelectPreviewDroid3Eyes.Color = color;
            Panel.SelectPreviewMaleAccessory.Color = color;
            Panel.SelectPreviewFemaleAccessory.Color = color;
            Panel.ColorPickerDroid1Eyes.Color = color;
            Panel.ColorPickerDroid2Eyes.Color = color;
            Panel.ColorPickerDroid3Eyes.Color = color;
            Panel.ColorPickerMaleAccessory.Color = color;
            Panel.ColorPickerFemaleAccessory.Color = color;
            Color1Button.Color = color;
        }

        /// <summary>
        /// Channel 2: droid body and human shirt, written to all five avatars' previews and
        /// Color2Button.
        /// </summary>
        public void SetDroidBodyHumanShirt(Color color)
        {
            Panel.SelectPreviewDroid1Body.Color = color;
            Panel.SelectPreviewDroid2Body.Color = color;
            Panel.SelectPreviewDroid3Body.Color = color;
            Panel.SelectPreviewMaleShirt.Color = color;
            Panel.SelectPreviewFemaleShirt.Color = color;
            Panel.ColorPickerDroid1Body.Color = color;
            Panel.ColorPickerDroid2Body.Color = color;
            Panel.ColorPickerDroid3Body.Color = color;
            Panel.ColorPickerMaleShirt.Color = color;
            Panel.ColorPickerFemaleShirt.Color = color;
            Color2Button.Color = color;
        }

        /// <summary>
        /// Channel 3: droid accent and human suit, written to all five avatars' previews and
        /// Color3Button.
        /// </summary>
        public void SetDroidAccentHumanSuit(Color color)
        {
            Panel.SelectPreviewDroid1Accent.Color = color;
            Panel.SelectPreviewDroid2Accent.Color = color;
            Panel.SelectPreviewDroid3Accent.Color = color;
            Panel.SelectPreviewMaleSuit.Color = color;
            Panel.SelectPreviewFemaleSuit.Color = color;
            Panel.ColorPickerDroid1Accent.Color = color;
            Panel.ColorPickerDroid2Accent.Color = color;
            Panel.ColorPickerDroid3Accent.Color = color;
            Panel.ColorPickerMaleSuit.Color = color;
            Panel.ColorPickerFemaleSuit.Color = color;
            Color3Button.Color = color;
        }

        /// <summary>
        /// Channels 4 and 5 touch only the male and female previews; droids have no matching parts.
        /// </summary>
        public void SetHumanHair(Color color)
        {
            Panel.SelectPreviewMaleHair.Color = color;
            Panel.SelectPreviewFemaleHair.Color = color;
            Panel.ColorPickerMaleHair.Color = color;
            Panel.ColorPickerFemaleHair.Color = color;
            Color4Button.Color = color;
        }

        public void SetHumanSkin(Color color)
        {
            Panel.SelectPreviewMaleSkin.Color = color;
            Panel.SelectPreviewFemaleSkin.Color = color;
            Panel.ColorPickerMaleSkin.Color = color;
            Panel.ColorPickerFemaleSkin.Color = color;
            Color5Button.Color = color;
        }

        /// <summary>
        /// True stretches the root container to its parent; false puts back the layout saved in
        /// Construct.
        /// </summary>
        public void SetFullScreen(
            bool fullscreen)
        {
            if (fullscreen)
            {
                Panel.RootContainer.RectTransform.FillToParent();
            }
            else
            {
                Panel.RootContainer.RectTransform.SetLocals(_rootContainerOriginalLocals);
            }
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument is the parent the panel spawns under.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AvatarSettingsView>
        {
        }
    }
}
