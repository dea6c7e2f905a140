/*
 * Builds and drives the avatar customization panel: construction only stores dependencies, and
 * Construct (run by Zenject after the constructor) creates the tagged View, wraps its five picker
 * buttons in color buttons, snapshots the container layout, hides the panel and registers with the
 * controller. From then on the controller can call SetSelectedModel to switch between droid and
 * human layouts, the five color setters to push one color into every preview and button for a
 * slot, and Show, Hide or SetFullScreen. Dispose reverses the setup by unregistering first and
 * then destroying the panel's root object.
 */
#pragma warning disable 649

using static ModestTree.Common.PortalHelper;
using ModestTree.Util;
using Mgui = ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Holds no avatar state of its own; the only data kept across calls is the layout snapshot,
    /// and every color and selection is pushed in through the public setters.
    /// </summary>
    public class AvatarSettingsView : DisposableCollectorBase
    {
        /// <summary>
        /// Receives this view in RegisterView at the end of Construct and in UnregisterView at the
        /// start of Dispose.
        /// </summary>
        readonly AvatarSettingsController _controller;
        readonly Mgui.MgColorButton.Factory _colorButtonFactory;
        /// <summary>
        /// Parent under which the panel is created; it arrives as the RectTransform argument of
        /// Factory.Create.
        /// </summary>
        readonly RectTransform _rootTransform;
        private readonly Util.IUiFactory _uiFactory;

        /// <summary>
        /// Layout of RootContainer taken once in Construct, before SetFullScreen can change it, so
        /// that SetFullScreen(false) always returns to the authored layout and not to a previous
        /// fullscreen state.
        /// </summary>
        private RectLocals _rootContainerOriginalLocals;

        /// <summary>
        /// Null until Construct runs, so Show, Hide, SetSelectedModel and the color setters would
        /// throw with a null reference if called on an instance that was never injected.
        /// </summary>
        public View Panel
        {
            get;
            private set;
        }

        /// <summary>
        /// Color slot one to five map to Color1Button through Color5Button; the meaning of each
        /// slot depends on the selected model, as set in SetSelectedModel.
        /// </summary>
        public Mgui.MgColorButton Color1Button
        {
            get;
            private set;
        }

        public Mgui.MgColorButton Color2Button
        {
            get;
            private set;
        }

        public Mgui.MgColorButton Color3Button
        {
            get;
            private set;
        }

        public Mgui.MgColorButton Color4Button
        {
            get;
            private set;
        }

        public Mgui.MgColorButton Color5Button
        {
            get;
            private set;
        }

        /// <summary>
        /// Only stores dependencies and builds no UI, so Panel and the color buttons stay null
        /// until the [Inject] method runs.
        /// </summary>
        public AvatarSettingsView(
            AvatarSettingsController controller,
            Mgui.MgColorButton.Factory colorButtonFactory,
            RectTransform rootTransform,
            Util.IUiFactory uiFactory)
        {
            _controller = controller;
            _colorButtonFactory = colorButtonFactory;
            _rootTransform = rootTransform;
            _uiFactory = uiFactory;
        }

        /// <summary>
        /// Zenject invokes methods marked [Inject] after the constructor, so all four dependencies
        /// are set by the time this body runs. The steps depend on each other: the color buttons
        /// wrap picker controls that exist only once Panel is created, and registration comes last
        /// so the controller never sees a partly built view.
        /// </summary>
        [Inject]
        public void Construct()
        {
            // Creates the tagged View under the injected root transform, and the next line
            // stretches its root to fill that parent.
            Panel = _uiFactory.Create(_rootTransform).CreateView<View>();
            Panel.Root.RectTransform.FillToParent();

            // Hidden at startup; nothing in this class shows it again or wires it to an action.
            Panel.NextButton.gameObject.SetActive(false);

            // All five buttons get the same triangle picker and a picker window of 600 wide by 680
            // high; changing one slot's window size means changing its own pair of lines.
            Color1Button = _colorButtonFactory.Create(Panel.Color1Picker, Mgui.MgColorButton.ColorPickerType.Triangle);
            Color1Button.ColorPickerWindowHeight = 680f;
            Color1Button.ColorPickerWindowWidth = 600f;
            Color2Button = _colorButtonFactory.Create(Panel.Color2Picker, Mgui.MgColorButton.ColorPickerType.Triangle);
            Color2Button.ColorPickerWindowHeight = 680f;
            Color2Button.ColorPickerWindowWidth = 600f;
            Color3Button = _colorButtonFactory.Create(Panel.Color3Picker, Mgui.MgColorButton.ColorPickerType.Triangle);
            Color3Button.ColorPickerWindowHeight = 680f;
            Color3Button.ColorPickerWindowWidth = 600f;
            Color4Button = _colorButtonFactory.Create(Panel.Color4Picker, Mgui.MgColorButton.ColorPickerType.Triangle);
            Color4Button.ColorPickerWindowHeight = 680f;
            Color4Button.ColorPickerWindowWidth = 600f;
            Color5Button = _colorButtonFactory.Create(Panel.Color5Picker, Mgui.MgColorButton.ColorPickerType.Triangle);
            Color5Button.ColorPickerWindowHeight = 680f;
            Color5Button.ColorPickerWindowWidth = 600f;

            // Taken after Root was stretched but before any SetFullScreen call, so it records
            // RootContainer's own authored layout.
            _rootContainerOriginalLocals = Panel.RootContainer.RectTransform.GetLocals();

            // Starts hidden, so the panel stays invisible until something calls Show.
            Hide();

            _controller.RegisterView(this);
        }

        /// <summary>
        /// Unregisters before destroying so the controller cannot reach a view whose objects are
        /// going away. The cast to UnityEngine.Object makes the inequality use Unity's overloaded
        /// comparison, which treats an already destroyed object as null, so a root destroyed
        /// earlier (for example with its scene) is not destroyed again. If Root is not a
        /// UnityEngine.Object the cast gives null and no destroy happens.
        /// </summary>
        public override void Dispose()
        {
            _controller.UnregisterView(this);

            if (Panel != null && (Panel.Root as UnityEngine.Object) != null)
            {
                UnityEngine.Object.Destroy(Panel.Root.gameObject);
            }
            base.Dispose();
        }

        public void Show()
        {
            // Toggles only the root GameObject; selection, colors and layout are left as they
            // were, so the panel reappears in its last state.
            Panel.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            Panel.Root.gameObject.SetActive(false);
        }

        // The input passed is what is actually saved in the player whereas we want to bring up an individual
        // avatar or group of avatars for editing. These all get mapped onto each available droid and human for selection
        // or if we are editing and only have one avatar that matches the name that we passed it will automatically
        // select and highlight (with the white selected outline) the correct avatar type
        public void SetSelectedModel(UserProfile.AvatarNames avatar)
        {
            // Any AvatarNames value outside these five leaves both flags false. All checks,
            // outlines and preview buttons are then hidden, while the labels and the visibility of
            // panels four and five keep whatever the previous call set.
            bool isDroid = avatar == UserProfile.AvatarNames.Droid1 || avatar == UserProfile.AvatarNames.Droid2 || avatar == UserProfile.AvatarNames.Droid3;
            bool isHuman = avatar == UserProfile.AvatarNames.Male || avatar == UserProfile.AvatarNames.Female;

            // Marks the droid or the human group in the selection area; at most one group can be
            // marked because the two flags never are true together.
            Panel.SelectDroidPreviewCheck.gameObject.SetActive(isDroid);
            Panel.SelectDroidPreviewOutline.gameObject.SetActive(isDroid);

            Panel.SelectHumanPreviewCheck.gameObject.SetActive(isHuman);
            Panel.SelectHumanPreviewOutline.gameObject.SetActive(isHuman);

            // Only the picker preview buttons of the selected group are shown, so the user can
            // switch between droid1 to droid3, or between male and female, but cannot cross groups
            // here.
            Panel.ColorPickerDroid1PreviewButton.gameObject.SetActive(isDroid);
            Panel.ColorPickerDroid2PreviewButton.gameObject.SetActive(isDroid);
            Panel.ColorPickerDroid3PreviewButton.gameObject.SetActive(isDroid);

            Panel.ColorPickerMalePreviewButton.gameObject.SetActive(isHuman);
            Panel.ColorPickerFemalePreviewButton.gameObject.SetActive(isHuman);

            // Exactly one check and one outline below turn on for a known avatar. Example: Droid2
            // sets isDroid, shows the three droid buttons, lights only the Droid2 check and
            // outline, and relabels slots one to three as Eyes, Body and Accent.
            Panel.ColorPickerDroid1PreviewCheck.gameObject.SetActive(avatar == UserProfile.AvatarNames.Droid1);
            Panel.ColorPickerDroid2PreviewCheck.gameObject.SetActive(avatar == UserProfile.AvatarNames.Droid2);
            Panel.ColorPickerDroid3PreviewCheck.gameObject.SetActive(avatar == UserProfile.AvatarNames.Droid3);
            Panel.ColorPickerMalePreviewCheck.gameObject.SetActive(avatar == UserProfile.AvatarNames.Male);
            Panel.ColorPickerFemalePreviewCheck.gameObject.SetActive(avatar == UserProfile.AvatarNames.Female);

            Panel.Droid1PreviewOutline.gameObject.SetActive(avatar == UserProfile.AvatarNames.Droid1);
            Panel.Droid2PreviewOutline.gameObject.SetActive(avatar == UserProfile.AvatarNames.Droid2);
            Panel.Droid3PreviewOutline.gameObject.SetActive(avatar == UserProfile.AvatarNames.Droid3);
            Panel.MalePreviewOutline.gameObject.SetActive(avatar == UserProfile.AvatarNames.Male);
            Panel.FemalePreviewOutline.gameObject.SetActive(avatar == UserProfile.AvatarNames.Female);

            // Humans use all five color slots. Slot one is labeled Accessory because its images
            // are the male tie and female scarf.
            if (isHuman)
            {
                Panel.Color4Panel.gameObject.SetActive(true);
                Panel.Color5Panel.gameObject.SetActive(true);
                Panel.Color1Label.Text = "Accessory";
                Panel.Color2Label.Text = "Shirt";
                Panel.Color3Label.Text = "Suit";
                Panel.Color4Label.Text = "Hair";
                Panel.Color5Label.Text = "Skin tone";
            }
            else if (isDroid)
            {
                // Droids have only three colored parts, so slots four and five are hidden; their
                // buttons keep the hair and skin colors they last received.
                Panel.Color4Panel.gameObject.SetActive(false);
                Panel.Color5Panel.gameObject.SetActive(false);
                Panel.Color1Label.Text = "Eyes";
                Panel.Color2Label.Text = "Body";
                Panel.Color3Label.Text = "Accent";
            }
        }

        // The following keep both the background preview avatar colors and the color picker buttons preview entities
        // updated and also in sync with each other
        public void SetDroidEyesHumanAccessory(Color color)
        {
            // Slot one covers droid eyes and human accessory. The same color goes to all five
            // preview images in the selection area, the five in the picker area and Color1Button,
            // so every view of the slot shows one value whichever model is active.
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

        public void SetDroidBodyHumanShirt(Color color)
        {
            // Slot two: droid body and human shirt, written to both preview sets and to
            // Color2Button.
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

        public void SetDroidAccentHumanSuit(Color color)
        {
            // Slot three: droid accent and human suit, written to both preview sets and to
            // Color3Button.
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

        public void SetHumanHair(Color color)
        {
            // Slot four exists only for humans, so only the male and female images, plus
            // Color4Button, are updated.
            Panel.SelectPreviewMaleHair.Color = color;
            Panel.SelectPreviewFemaleHair.Color = color;

            Panel.ColorPickerMaleHair.Color = color;
            Panel.ColorPickerFemaleHair.Color = color;
            Color4Button.Color = color;
        }

        public void SetHumanSkin(Color color)
        {
            // Slot five, skin tone, likewise exists only for the human previews and Color5Button.
            Panel.SelectPreviewMaleSkin.Color = color;
            Panel.SelectPreviewFemaleSkin.Color = color;

            Panel.ColorPickerMaleSkin.Color = color;
            Panel.ColorPickerFemaleSkin.Color = color;

            Color5Button.Color = color;
        }

        /// <summary>
        /// Passing true stretches RootContainer over its parent; passing false restores the
        /// snapshot from Construct. Calling false without an earlier true simply reapplies the
        /// original layout.
        /// </summary>
        public void SetFullScreen(bool fullscreen)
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
        /// Binding target for the UI factory: each member is filled from the element whose tag
        /// matches its UiTag. Where a second tag is given, it names the containing preview, so the
        /// same element tag such as Droid1Body fills one image under SelectDroid1Preview and a
        /// separate one under ColorPickerDroid1Preview.
        /// </summary>
        public class View
        {
            [UiTagRoot]
            public Mgui.IMgControl Root
            {
                get;
                private set;
            }
            [UiTag("RootContainer")]
            public Mgui.IMgControl RootContainer
            {
                get;
                private set;
            }
            [UiTag("SelectDroidButton")]
            public Mgui.IMgButton SelectDroidButton
            {
                get;
                private set;
            }
            [UiTag("SelectDroidPreviewCheck")]
            public Mgui.IMgControl SelectDroidPreviewCheck
            {
                get;
                private set;
            }
            /// <summary>
            /// The tag is DroidPreviewOutline while the member is SelectDroidPreviewOutline;
            /// renaming the member alone does not change what it binds to.
            /// </summary>
            [UiTag("DroidPreviewOutline")]
            public Mgui.IMgControl SelectDroidPreviewOutline
            {
                get;
                private set;
            }
            /// <summary>
            /// Selection area images for the three droids, three parts each; the color setters
            /// write to these together with the picker area copies.
            /// </summary>
            [UiTag("Droid1Body", "SelectDroid1Preview")]
            public Mgui.IMgImage SelectPreviewDroid1Body;
            [UiTag("Droid1Eyes", "SelectDroid1Preview")]
            public Mgui.IMgImage SelectPreviewDroid1Eyes;
            [UiTag("Droid1Accent", "SelectDroid1Preview")]
            public Mgui.IMgImage SelectPreviewDroid1Accent;
            [UiTag("Droid2Body", "SelectDroid2Preview")]
            public Mgui.IMgImage SelectPreviewDroid2Body;
            [UiTag("Droid2Eyes", "SelectDroid2Preview")]
            public Mgui.IMgImage SelectPreviewDroid2Eyes;
            [UiTag("Droid2Accent", "SelectDroid2Preview")]
            public Mgui.IMgImage SelectPreviewDroid2Accent;
            [UiTag("Droid3Body", "SelectDroid3Preview")]
            public Mgui.IMgImage SelectPreviewDroid3Body;
            [UiTag("Droid3Eyes", "SelectDroid3Preview")]
            public Mgui.IMgImage SelectPreviewDroid3Eyes;
            [UiTag("Droid3Accent", "SelectDroid3Preview")]
            public Mgui.IMgImage SelectPreviewDroid3Accent;
            [UiTag("SelectHumanButton")]
            public Mgui.IMgButton SelectHumanButton { get; private set; }
            [UiTag("HumanPreviewOutline")]
            public Mgui.IMgControl SelectHumanPreviewOutline { get; private set; }
            [UiTag("SelectHumanPreviewCheck")]
            public Mgui.IMgControl SelectHumanPreviewCheck { get; private set; }
            [UiTag("MaleHair", "SelectMalePreview")]
            public Mgui.IMgImage SelectPreviewMaleHair;
            [UiTag("MaleSkin", "SelectMalePreview")]
            public Mgui.IMgImage SelectPreviewMaleSkin;
            [UiTag("MaleSuit", "SelectMalePreview")]
            public Mgui.IMgImage SelectPreviewMaleSuit;
            [UiTag("MaleShirt", "SelectMalePreview")]
            public Mgui.IMgImage SelectPreviewMaleShirt;
            /// <summary>
            /// The male accessory binds to the MaleTie element, and the female accessory further
            /// down binds to FemaleScarf; both belong to color slot one.
            /// </summary>
            [UiTag("MaleTie", "SelectMalePreview")]
            public Mgui.IMgImage SelectPreviewMaleAccessory;
            [UiTag("FemaleHair", "SelectFemalePreview")]
            public Mgui.IMgImage SelectPreviewFemaleHair;
            [UiTag("FemaleSkin", "SelectFemalePreview")]
            public Mgui.IMgImage SelectPreviewFemaleSkin;
            [UiTag("FemaleSuit", "SelectFemalePreview")]
            public Mgui.IMgImage SelectPreviewFemaleSuit;
            [UiTag("FemaleShirt", "SelectFemalePreview")]
            public Mgui.IMgImage SelectPreviewFemaleShirt;
            [UiTag("FemaleScarf", "SelectFemalePreview")]
            public Mgui.IMgImage SelectPreviewFemaleAccessory;
            /// <summary>
            /// Buttons for choosing a specific model inside the picker area; SetSelectedModel shows
            /// the three droid or the two human buttons.
            /// </summary>
            [UiTag("ColorPickerDroid1PreviewButton")]
            public Mgui.IMgButton ColorPickerDroid1PreviewButton { get; private set; }
            [UiTag("ColorPickerDroid2PreviewButton")]
            public Mgui.IMgButton ColorPickerDroid2PreviewButton { get; private set; }
            [UiTag("ColorPickerDroid3PreviewButton")]
            public Mgui.IMgButton ColorPickerDroid3PreviewButton { get; private set; }
            [UiTag("ColorPickerMalePreviewButton")]
            public Mgui.IMgButton ColorPickerMalePreviewButton { get; private set; }
            [UiTag("ColorPickerFemalePreviewButton")]
            public Mgui.IMgButton ColorPickerFemalePreviewButton { get; private set; }
            /// <summary>
            /// Check marks and outlines per specific model; SetSelectedModel turns on only the pair
            /// that matches the selected avatar.
            /// </summary>
            [UiTag("ColorPickerDroid1PreviewCheck")]
            public Mgui.IMgControl ColorPickerDroid1PreviewCheck { get; private set; }
            [UiTag("ColorPickerDroid2PreviewCheck")]
            public Mgui.IMgControl ColorPickerDroid2PreviewCheck { get; private set; }
            [UiTag("ColorPickerDroid3PreviewCheck")]
            public Mgui.IMgControl ColorPickerDroid3PreviewCheck { get; private set; }
            [UiTag("ColorPickerMalePreviewCheck")]
            public Mgui.IMgControl ColorPickerMalePreviewCheck { get; private set; }
            [UiTag("ColorPickerFemalePreviewCheck")]
            public Mgui.IMgControl ColorPickerFemalePreviewCheck { get; private set; }
            [UiTag("Droid1PreviewOutline")]
            public Mgui.IMgControl Droid1PreviewOutline { get; private set; }
            [UiTag("Droid2PreviewOutline")]
            public Mgui.IMgControl Droid2PreviewOutline { get; private set; }
            [UiTag("Droid3PreviewOutline")]
            public Mgui.IMgControl Droid3PreviewOutline { get; private set; }
            [UiTag("MalePreviewOutline")]
            public Mgui.IMgControl MalePreviewOutline { get; private set; }
            [UiTag("FemalePreviewOutline")]
            public Mgui.IMgControl FemalePreviewOutline { get; private set; }
            /// <summary>
            /// Picker area copies of the droid and human part images, kept in step with the
            /// selection area images by the color setters.
            /// </summary>
            [UiTag("Droid1Body", "ColorPickerDroid1Preview")]
            public Mgui.IMgImage ColorPickerDroid1Body;
            [UiTag("Droid1Eyes", "ColorPickerDroid1Preview")]
            public Mgui.IMgImage ColorPickerDroid1Eyes;
            [UiTag("Droid1Accent", "ColorPickerDroid1Preview")]
            public Mgui.IMgImage ColorPickerDroid1Accent;
            [UiTag("Droid2Body", "ColorPickerDroid2Preview")]
            public Mgui.IMgImage ColorPickerDroid2Body;
            [UiTag("Droid2Eyes", "ColorPickerDroid2Preview")]
            public Mgui.IMgImage ColorPickerDroid2Eyes;
            [UiTag("Droid2Accent", "ColorPickerDroid2Preview")]
            public Mgui.IMgImage ColorPickerDroid2Accent;
            [UiTag("Droid3Body", "ColorPickerDroid3Preview")]
            public Mgui.IMgImage ColorPickerDroid3Body;
            [UiTag("Droid3Eyes", "ColorPickerDroid3Preview")]
            public Mgui.IMgImage ColorPickerDroid3Eyes;
            [UiTag("Droid3Accent", "ColorPickerDroid3Preview")]
            public Mgui.IMgImage ColorPickerDroid3Accent;
            [UiTag("MaleHair", "ColorPickerMalePreview")]
            public Mgui.IMgImage ColorPickerMaleHair;
            [UiTag("MaleSkin", "ColorPickerMalePreview")]
            public Mgui.IMgImage ColorPickerMaleSkin;
            [UiTag("MaleSuit", "ColorPickerMalePreview")]
            public Mgui.IMgImage ColorPickerMaleSuit;
            [UiTag("MaleShirt", "ColorPickerMalePreview")]
            public Mgui.IMgImage ColorPickerMaleShirt;
            [UiTag("MaleTie", "ColorPickerMalePreview")]
            public Mgui.IMgImage ColorPickerMaleAccessory;
            [UiTag("FemaleHair", "ColorPickerFemalePreview")]
            public Mgui.IMgImage ColorPickerFemaleHair;
            [UiTag("FemaleSkin", "ColorPickerFemalePreview")]
            public Mgui.IMgImage ColorPickerFemaleSkin;
            [UiTag("FemaleSuit", "ColorPickerFemalePreview")]
            public Mgui.IMgImage ColorPickerFemaleSuit;
            [UiTag("FemaleShirt", "ColorPickerFemalePreview")]
            public Mgui.IMgImage ColorPickerFemaleShirt;
            [UiTag("FemaleScarf", "ColorPickerFemalePreview")]
            public Mgui.IMgImage ColorPickerFemaleAccessory;
            /// <summary>
            /// Each slot has a panel (shown or hidden per model type), a picker button (wrapped by
            /// the matching ColorN button in Construct) and a label (renamed per model type).
            /// </summary>
            [UiTag("Color1Panel")]
            public Mgui.IMgControl Color1Panel { get; private set; }
            [UiTag("Color1Picker")]
            public Mgui.IMgButton Color1Picker { get; private set; }
            [UiTag("Color1Label")]
            public Mgui.IMgText Color1Label { get; private set; }
            [UiTag("Color2Panel")]
            public Mgui.IMgControl Color2Panel { get; private set; }
            [UiTag("Color2Picker")]
            public Mgui.IMgButton Color2Picker { get; private set; }
            [UiTag("Color2Label")]
            public Mgui.IMgText Color2Label { get; private set; }
            [UiTag("Color3Panel")]
            public Mgui.IMgControl Color3Panel { get; private set; }
            [UiTag("Color3Picker")]
            public Mgui.IMgButton Color3Picker { get; private set; }
            [UiTag("Color3Label")]
            public Mgui.IMgText Color3Label { get; private set; }
            [UiTag("Color4Panel")]
            public Mgui.IMgControl Color4Panel { get; private set; }
            [UiTag("Color4Picker")]
            public Mgui.IMgButton Color4Picker { get; private set; }
            [UiTag("Color4Label")]
            public Mgui.IMgText Color4Label { get; private set; }
            [UiTag("Color5Panel")]
            public Mgui.IMgControl Color5Panel { get; private set; }
            [UiTag("Color5Picker")]
            public Mgui.IMgButton Color5Picker { get; private set; }
            [UiTag("Color5Label")]
            public Mgui.IMgText Color5Label { get; private set; }
            /// <summary>
            /// Tagged NextScreenButton but exposed as NextButton; Construct hides it.
            /// </summary>
            [UiTag("NextScreenButton")]
            public Mgui.IMgButton NextButton { get; private set; }
        }

        /// <summary>
        /// Zenject factory whose RectTransform argument becomes the rootTransform constructor
        /// parameter, so each created view builds its panel under the transform passed to Create.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AvatarSettingsView>
        {
        }
    }
}
