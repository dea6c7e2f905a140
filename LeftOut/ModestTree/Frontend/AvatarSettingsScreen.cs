/*
 * Builds an avatar editor under a given RectTransform and keeps five preview sets (three droids, a
 * male and a female) in step with one chosen model and five shared colors. Clicks and color
 * pickers write into the public ReactiveProperty fields, and each property's subscription repaints
 * the previews, the layout or the pickers. Construct must run before any other member is used,
 * because every handler reads _view and the color buttons it creates. Subscriptions are handed to
 * this collector with AddTo, and Dispose destroys the view root before calling base.Dispose.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using Settings;
using UniRx;
using UnityEngine;
using Zenject;
using ModestTree;
using Object = System.Object;

namespace ModestTree.Frontend
{
    public class AvatarSettingsScreen : DisposableCollectorBase
    {
        /// <summary>
        /// Builds the UI under the root given to Construct; CreateView&lt;View&gt; then fills the
        /// View's tagged members from that UI.
        /// </summary>
        readonly IUiFactory _avatarSettingsScreenFactory;
        /// <summary>
        /// Wraps each ColorNPicker button of the view in an MgColorButton that opens a popup
        /// picker.
        /// </summary>
        readonly MgColorButton.Factory _colorButtonFactory;
        readonly PortalHelper _portalHelper;
        readonly AsyncProcessor _asyncProcessor;
        readonly TickableManager _tickableManager;
        readonly SignalBus _signalBus;
        /// <summary>
        /// Stays null until Construct runs, so SetAvatarSettings, ClearAvatarSettings and Dispose
        /// test it before touching the UI.
        /// </summary>
        View _view;
        /// <summary>
        /// Buttons 1 to 5 map in order to DroidEyesHumanAccessory, DroidBodyHumanShirt,
        /// DroidAccentHumanSuit, HumanHair and HumanSkin.
        /// </summary>
        MgColorButton _color1Button;
        MgColorButton _color2Button;
        MgColorButton _color3Button;
        MgColorButton _color4Button;
        MgColorButton _color5Button;

        /// <summary>
        /// Starts at the enum's default value until Construct's clicks or SetAvatarSettings assign
        /// a model.
        /// </summary>
        public ReactiveProperty<PortalHelper.UserProfile.AvatarNames> SelectedModel =
            new ReactiveProperty<PortalHelper.UserProfile.AvatarNames>();

        /// <summary>
        /// Each of the first three slots means one part on a droid and another on a human, so a
        /// single value colors both model families at once; hair and skin are human-only.
        /// </summary>
        public ReactiveProperty<Color> DroidEyesHumanAccessory = new ReactiveProperty<Color>(Color.white);
        public ReactiveProperty<Color> DroidBodyHumanShirt = new ReactiveProperty<Color>(Color.white);
        public ReactiveProperty<Color> DroidAccentHumanSuit = new ReactiveProperty<Color>(Color.white);
        public ReactiveProperty<Color> HumanHair = new ReactiveProperty<Color>(Color.white);
        public ReactiveProperty<Color> HumanSkin = new ReactiveProperty<Color>(Color.white);

        public AvatarSettingsScreen(
            IUiFactory avatarSettingsScreenFactory,
            MgColorButton.Factory colorButtonFactory,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper,
            SignalBus signalBus)
        {
            _avatarSettingsScreenFactory = avatarSettingsScreenFactory;
            _colorButtonFactory = colorButtonFactory;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
            _signalBus = signalBus;
        }

        /// <summary>
        /// Zenject calls this after the constructor; the RectTransform comes from the Factory's
        /// argument, and the view is stretched to fill it.
        /// </summary>
        [Inject]
        public void Construct(RectTransform root)
        {
            _view = _avatarSettingsScreenFactory.Create(root).CreateView<View>();
            _view.Root.RectTransform.FillToParent();

            // The droid button always selects droid1 and the human button always selects male1, so
            // switching families resets the variant.
            _view.SelectDroidButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.droid1; })
                .AddTo(this);

            _view.SelectHumanButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.male1; })
                .AddTo(this);

            // These preview buttons pick one exact variant; SelectedModelChanged shows only the
            // family that is currently selected.
            _view.ColorPickerDroid1PreviewButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.droid1; })
                .AddTo(this);
            _view.ColorPickerDroid2PreviewButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.droid2; })
                .AddTo(this);
            _view.ColorPickerDroid3PreviewButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.droid3; })
                .AddTo(this);
            _view.ColorPickerMalePreviewButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.male1; })
                .AddTo(this);
            _view.ColorPickerFemalePreviewButton.MouseClickStream.Use().Subscribe(() =>
                    { SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.female1; })
                .AddTo(this);

            // Every picker uses the no-alpha popup at 680 by 600; a picked color is written to the
            // matching property, which then repaints the previews.
            _color1Button = _colorButtonFactory.Create(_view.Color1Picker,
                MgColorButton.ColorPickerType.NoAlphaPopup);
            _color1Button.ColorPickerWindowHeight = 600f;
            _color1Button.ColorPickerWindowWidth = 680f;
            _color1Button.ColorChangeStream.Subscribe(col => { DroidEyesHumanAccessory.Value = col; }).AddTo(this);

            _color2Button = _colorButtonFactory.Create(_view.Color2Picker,
                MgColorButton.ColorPickerType.NoAlphaPopup);
            _color2Button.ColorPickerWindowHeight = 600f;
            _color2Button.ColorPickerWindowWidth = 680f;
            _color2Button.ColorChangeStream.Subscribe(col => { DroidBodyHumanShirt.Value = col; }).AddTo(this);

            _color3Button = _colorButtonFactory.Create(_view.Color3Picker,
                MgColorButton.ColorPickerType.NoAlphaPopup);
            _color3Button.ColorPickerWindowHeight = 600f;
            _color3Button.ColorPickerWindowWidth = 680f;
            _color3Button.ColorChangeStream.Subscribe(col => { DroidAccentHumanSuit.Value = col; }).AddTo(this);

            _color4Button = _colorButtonFactory.Create(_view.Color4Picker,
                MgColorButton.ColorPickerType.NoAlphaPopup);
            _color4Button.ColorPickerWindowHeight = 600f;
            _color4Button.ColorPickerWindowWidth = 680f;
            _color4Button.ColorChangeStream.Subscribe(col => { HumanHair.Value = col; }).AddTo(this);

            _color5Button = _colorButtonFactory.Create(_view.Color5Picker,
                MgColorButton.ColorPickerType.NoAlphaPopup);
            _color5Button.ColorPickerWindowHeight = 600f;
            _color5Button.ColorPickerWindowWidth = 680f;
            _color5Button.ColorChangeStream.Subscribe(col => { HumanSkin.Value = col; }).AddTo(this);

            // The color buttons must exist before these lines: in UniRx a ReactiveProperty emits
            // its current value on Subscribe, so each handler runs at once and sets its button's
            // Color, and also paints every preview white.
            DroidEyesHumanAccessory
                .Subscribe(OnDroidEyesHumanAccessoryChanged).AddTo(this);
            DroidBodyHumanShirt
                .Subscribe(OnDroidBodyHumanShirtChanged).AddTo(this);
            DroidAccentHumanSuit
                .Subscribe(OnDroidAccentHumanSuitChanged).AddTo(this);
            HumanHair
                .Subscribe(OnHumanHairChanged).AddTo(this);
            HumanSkin
                .Subscribe(OnHumanSkinChanged).AddTo(this);
            // Subscribed last, so the immediate call lays out panels and labels with the five
            // buttons and colors already in place.
            SelectedModel
                .Subscribe(SelectedModelChanged).AddTo(this);
        }

        /// <summary>
        /// Colors are assigned before the model, so if the model changes, SelectedModelChanged
        /// copies the new colors to the pickers.
        /// </summary>
        public void SetAvatarSettings(PortalHelper.UserProfile userProfile)
        {
            // This method is called asynchronously, and may be called before the View is Constructed
            if (_view == null) return;

            // A ReactiveProperty only notifies when the value differs, so slots whose color is
            // unchanged trigger no repaint.
            var modelData = userProfile.GetAvatarColors();
            DroidEyesHumanAccessory.Value = modelData.DroidEyesHumanAccessory;
            DroidBodyHumanShirt.Value = modelData.DroidBodyHumanShirt;
            DroidAccentHumanSuit.Value = modelData.DroidAccentHumanSuit;
            HumanHair.Value = modelData.HumanHair;
            HumanSkin.Value = modelData.HumanSkin;
            SelectedModel.Value = userProfile.GetAvatarName();
        }

        public void ClearAvatarSettings()
        {
            // Resets every slot to white and the model to droid1; if the model is already droid1,
            // no layout update follows.
            if (_view == null) return;
            DroidEyesHumanAccessory.Value = Color.white;
            DroidBodyHumanShirt.Value = Color.white;
            DroidAccentHumanSuit.Value = Color.white;
            HumanHair.Value = Color.white;
            HumanSkin.Value = Color.white;
            SelectedModel.Value = PortalHelper.UserProfile.AvatarNames.droid1;
        }

        public void Show()
        {
            // There is no null check here, so calling Show or Hide before Construct dereferences a
            // null _view.
            _view.Root.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _view.Root.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            // Guards the case where Construct never ran or the root is already gone, then releases
            // the collected subscriptions.
            if (_view != null && _view.Root != null)
            {
                GameObject.Destroy(_view.Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Example: droid2 gives isSelectDroid1 true and isSelectHuman1 false, so the droid check
        /// and the three droid preview buttons show, the male and female ones hide, only the droid2
        /// check shows, panels 4 and 5 hide and the labels read Eyes, Body and Accent.
        /// </summary>
        void SelectedModelChanged(PortalHelper.UserProfile.AvatarNames avatar)
        {
            var isSelectDroid1 = avatar == PortalHelper.UserProfile.AvatarNames.droid1 ||
                                 avatar == PortalHelper.UserProfile.AvatarNames.droid2 ||
                                 avatar == PortalHelper.UserProfile.AvatarNames.droid3;
            // A value outside these five makes both flags false: every preview button and family
            // check hides, and the panels and labels keep whatever they showed before.
            var isSelectHuman1 = avatar == PortalHelper.UserProfile.AvatarNames.male1 ||
                                 avatar == PortalHelper.UserProfile.AvatarNames.female1;

            _view.SelectDroidPreviewCheck.gameObject.SetActive(isSelectDroid1);
            _view.SelectHumanPreviewCheck.gameObject.SetActive(isSelectHuman1);

            _view.ColorPickerDroid1PreviewButton.gameObject.SetActive(isSelectDroid1);
            _view.ColorPickerDroid2PreviewButton.gameObject.SetActive(isSelectDroid1);
            _view.ColorPickerDroid3PreviewButton.gameObject.SetActive(isSelectDroid1);
            _view.ColorPickerMalePreviewButton.gameObject.SetActive(isSelectHuman1);
            _view.ColorPickerFemalePreviewButton.gameObject.SetActive(isSelectHuman1);

            // Exactly one variant check is on for any of the five known values.
            _view.ColorPickerDroid1PreviewCheck.gameObject.SetActive(avatar ==
                                                                     PortalHelper.UserProfile.AvatarNames.droid1);
            _view.ColorPickerDroid2PreviewCheck.gameObject.SetActive(avatar ==
                                                                     PortalHelper.UserProfile.AvatarNames.droid2);
            _view.ColorPickerDroid3PreviewCheck.gameObject.SetActive(avatar ==
                                                                     PortalHelper.UserProfile.AvatarNames.droid3);
            _view.ColorPickerMalePreviewCheck.gameObject.SetActive(avatar ==
                                                                   PortalHelper.UserProfile.AvatarNames.male1);
            _view.ColorPickerFemalePreviewCheck.gameObject.SetActive(avatar ==
                                                                     PortalHelper.UserProfile.AvatarNames.female1);

            // Reapplies the current property values to all five pickers after a model switch.
            _color1Button.Color = DroidEyesHumanAccessory.Value;
            _color2Button.Color = DroidBodyHumanShirt.Value;
            _color3Button.Color = DroidAccentHumanSuit.Value;
            _color4Button.Color = HumanHair.Value;
            _color5Button.Color = HumanSkin.Value;

            // Labels 4 and 5 are set only in the human branch; the droid branch leaves them
            // untouched because their panels are hidden.
            if (isSelectHuman1)
            {
                _view.Color4Panel.gameObject.SetActive(true);
                _view.Color5Panel.gameObject.SetActive(true);
                _view.Color1Label.text = "Accessory";
                _view.Color2Label.text = "Shirt";
                _view.Color3Label.text = "Suit";
                _view.Color4Label.text = "Hair";
                _view.Color5Label.text = "Skin tone";
            }
            else if (isSelectDroid1)
            {
                _view.Color4Panel.gameObject.SetActive(false);
                _view.Color5Panel.gameObject.SetActive(false);
                _view.Color1Label.text = "Eyes";
                _view.Color2Label.text = "Body";
                _view.Color3Label.text = "Accent";
            }
        }

        /// <summary>
        /// Paints droid eyes and the human tie and scarf in both the selection previews and the
        /// picker previews whatever model is selected, so switching models shows colors already
        /// applied. Setting the button's Color keeps the picker in step; if that re-emits on
        /// ColorChangeStream, the unchanged value stops the cycle.
        /// </summary>
        void OnDroidEyesHumanAccessoryChanged(Color color)
        {
            _view.SelectPreviewDroid1Eyes.color = color;
            _view.SelectPreviewDroid2Eyes.color = color;
            _view.SelectPreviewDroid3Eyes.color = color;
            _view.SelectPreviewMaleAccessory.color = color;
            _view.SelectPreviewFemaleAccessory.color = color;

            _view.ColorPickerDroid1Eyes.color = color;
            _view.ColorPickerDroid2Eyes.color = color;
            _view.ColorPickerDroid3Eyes.color = color;
            _view.ColorPickerMaleAccessory.color = color;
            _view.ColorPickerFemaleAccessory.color = color;

            _color1Button.Color = color;
        }

        /// <summary>
        /// Same pattern for the second slot: droid bodies and human shirts in both preview sets,
        /// then picker 2.
        /// </summary>
        void OnDroidBodyHumanShirtChanged(Color color)
        {
            _view.SelectPreviewDroid1Body.color = color;
            _view.SelectPreviewDroid2Body.color = color;
            _view.SelectPreviewDroid3Body.color = color;
            _view.SelectPreviewMaleShirt.color = color;
            _view.SelectPreviewFemaleShirt.color = color;

            _view.ColorPickerDroid1Body.color = color;
            _view.ColorPickerDroid2Body.color = color;
            _view.ColorPickerDroid3Body.color = color;
            _view.ColorPickerMaleShirt.color = color;
            _view.ColorPickerFemaleShirt.color = color;

            _color2Button.Color = color;
        }

        /// <summary>
        /// Same pattern for the third slot: droid accents and human suits in both preview sets,
        /// then picker 3.
        /// </summary>
        void OnDroidAccentHumanSuitChanged(Color color)
        {
            _view.SelectPreviewDroid1Accent.color = color;
            _view.SelectPreviewDroid2Accent.color = color;
            _view.SelectPreviewDroid3Accent.color = color;
            _view.SelectPreviewMaleSuit.color = color;
            _view.SelectPreviewFemaleSuit.color = color;

            _view.ColorPickerDroid1Accent.color = color;
            _view.ColorPickerDroid2Accent.color = color;
            _view.ColorPickerDroid3Accent.color = color;
            _view.ColorPickerMaleSuit.color = color;
            _view.ColorPickerFemaleSuit.color = color;

            _color3Button.Color = color;
        }

        /// <summary>
        /// Hair has only human images, so just the male and female previews in both sets are
        /// painted before picker 4.
        /// </summary>
        void OnHumanHairChanged(Color color)
        {
            _view.SelectPreviewMaleHair.color = color;
            _view.SelectPreviewFemaleHair.color = color;
            _view.ColorPickerMaleHair.color = color;
            _view.ColorPickerFemaleHair.color = color;

            _color4Button.Color = color;
        }

        /// <summary>
        /// Skin also has only human images: both male and female previews in both sets, then picker
        /// 5.
        /// </summary>
        void OnHumanSkinChanged(Color color)
        {
            _view.SelectPreviewMaleSkin.color = color;
            _view.SelectPreviewFemaleSkin.color = color;
            _view.ColorPickerMaleSkin.color = color;
            _view.ColorPickerFemaleSkin.color = color;

            _color5Button.Color = color;
        }

        /// <summary>
        /// Fires a FrontendStatusMessageSignal carrying the message and error flag, with false as
        /// its third argument; the defaults send an empty, non-error message.
        /// </summary>
        void SetStatusText(string message = "", bool isError = false)
        {
            _signalBus.Fire(new FrontendStatusMessageSignal(message, isError, false));
        }

        /// <summary>
        /// Filled by CreateView&lt;View&gt;, matched through the UiTag attributes; holds no logic,
        /// only references into the built UI.
        /// </summary>
        class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }

            [UiTag("SelectDroidButton")]
            public MgButton SelectDroidButton { get; private set; }

            [UiTag("SelectDroidPreviewCheck")]
            public MgMonoControl SelectDroidPreviewCheck { get; private set; }

            /// <summary>
            /// The second tag argument tells apart images that share a first tag, such as
            /// Droid1Body under SelectDroid1Preview and under ColorPickerDroid1Preview.
            /// </summary>
            [UiTag("Droid1Body", "SelectDroid1Preview")]
            public MgImage SelectPreviewDroid1Body;

            [UiTag("Droid1Eyes", "SelectDroid1Preview")]
            public MgImage SelectPreviewDroid1Eyes;

            [UiTag("Droid1Accent", "SelectDroid1Preview")]
            public MgImage SelectPreviewDroid1Accent;

            [UiTag("Droid2Body", "SelectDroid2Preview")]
            public MgImage SelectPreviewDroid2Body;

            [UiTag("Droid2Eyes", "SelectDroid2Preview")]
            public MgImage SelectPreviewDroid2Eyes;

            [UiTag("Droid2Accent", "SelectDroid2Preview")]
            public MgImage SelectPreviewDroid2Accent;

            [UiTag("Droid3Body", "SelectDroid3Preview")]
            public MgImage SelectPreviewDroid3Body;

            [UiTag("Droid3Eyes", "SelectDroid3Preview")]
            public MgImage SelectPreviewDroid3Eyes;

            [UiTag("Droid3Accent", "SelectDroid3Preview")]
            public MgImage SelectPreviewDroid3Accent;

            [UiTag("SelectHumanButton")]
            public MgButton SelectHumanButton { get; private set; }

            [UiTag("SelectHumanPreviewCheck")]
            public MgMonoControl SelectHumanPreviewCheck { get; private set; }

            [UiTag("MaleHair", "SelectMalePreview")]
            public MgImage SelectPreviewMaleHair;

            [UiTag("MaleSkin", "SelectMalePreview")]
            public MgImage SelectPreviewMaleSkin;

            [UiTag("MaleSuit", "SelectMalePreview")]
            public MgImage SelectPreviewMaleSuit;

            [UiTag("MaleShirt", "SelectMalePreview")]
            public MgImage SelectPreviewMaleShirt;

            /// <summary>
            /// The accessory slot maps to the MaleTie image here and to FemaleScarf for the female
            /// model.
            /// </summary>
            [UiTag("MaleTie", "SelectMalePreview")]
            public MgImage SelectPreviewMaleAccessory;

            [UiTag("FemaleHair", "SelectFemalePreview")]
            public MgImage SelectPreviewFemaleHair;

            [UiTag("FemaleSkin", "SelectFemalePreview")]
            public MgImage SelectPreviewFemaleSkin;

            [UiTag("FemaleSuit", "SelectFemalePreview")]
            public MgImage SelectPreviewFemaleSuit;

            [UiTag("FemaleShirt", "SelectFemalePreview")]
            public MgImage SelectPreviewFemaleShirt;

            [UiTag("FemaleScarf", "SelectFemalePreview")]
            public MgImage SelectPreviewFemaleAccessory;

            /// <summary>
            /// The color-picker previews mirror the selection previews part for part, and each
            /// color handler paints both sets together.
            /// </summary>
            [UiTag("Droid1Body", "ColorPickerDroid1Preview")]
            public MgImage ColorPickerDroid1Body;

            [UiTag("Droid1Eyes", "ColorPickerDroid1Preview")]
            public MgImage ColorPickerDroid1Eyes;

            [UiTag("Droid1Accent", "ColorPickerDroid1Preview")]
            public MgImage ColorPickerDroid1Accent;

            [UiTag("Droid2Body", "ColorPickerDroid2Preview")]
            public MgImage ColorPickerDroid2Body;

            [UiTag("Droid2Eyes", "ColorPickerDroid2Preview")]
            public MgImage ColorPickerDroid2Eyes;

            [UiTag("Droid2Accent", "ColorPickerDroid2Preview")]
            public MgImage ColorPickerDroid2Accent;

            [UiTag("Droid3Body", "ColorPickerDroid3Preview")]
            public MgImage ColorPickerDroid3Body;

            [UiTag("Droid3Eyes", "ColorPickerDroid3Preview")]
            public MgImage ColorPickerDroid3Eyes;

            [UiTag("Droid3Accent", "ColorPickerDroid3Preview")]
            public MgImage ColorPickerDroid3Accent;

            [UiTag("MaleHair", "ColorPickerMalePreview")]
            public MgImage ColorPickerMaleHair;

            [UiTag("MaleSkin", "ColorPickerMalePreview")]
            public MgImage ColorPickerMaleSkin;

            [UiTag("MaleSuit", "ColorPickerMalePreview")]
            public MgImage ColorPickerMaleSuit;

            [UiTag("MaleShirt", "ColorPickerMalePreview")]
            public MgImage ColorPickerMaleShirt;

            [UiTag("MaleTie", "ColorPickerMalePreview")]
            public MgImage ColorPickerMaleAccessory;

            [UiTag("FemaleHair", "ColorPickerFemalePreview")]
            public MgImage ColorPickerFemaleHair;

            [UiTag("FemaleSkin", "ColorPickerFemalePreview")]
            public MgImage ColorPickerFemaleSkin;

            [UiTag("FemaleSuit", "ColorPickerFemalePreview")]
            public MgImage ColorPickerFemaleSuit;

            [UiTag("FemaleShirt", "ColorPickerFemalePreview")]
            public MgImage ColorPickerFemaleShirt;

            [UiTag("FemaleScarf", "ColorPickerFemalePreview")]
            public MgImage ColorPickerFemaleAccessory;

            /// <summary>
            /// Click handlers in Construct set the exact variant; SelectedModelChanged shows these
            /// buttons only for the selected family.
            /// </summary>
            [UiTag("ColorPickerDroid1PreviewButton")]
            public MgButton ColorPickerDroid1PreviewButton { get; private set; }

            [UiTag("ColorPickerDroid2PreviewButton")]
            public MgButton ColorPickerDroid2PreviewButton { get; private set; }

            [UiTag("ColorPickerDroid3PreviewButton")]
            public MgButton ColorPickerDroid3PreviewButton { get; private set; }

            [UiTag("ColorPickerMalePreviewButton")]
            public MgButton ColorPickerMalePreviewButton { get; private set; }

            [UiTag("ColorPickerFemalePreviewButton")]
            public MgButton ColorPickerFemalePreviewButton { get; private set; }

            /// <summary>
            /// SelectedModelChanged turns on only the check that matches the selected variant.
            /// </summary>
            [UiTag("ColorPickerDroid1PreviewCheck")]
            public MgMonoControl ColorPickerDroid1PreviewCheck { get; private set; }

            [UiTag("ColorPickerDroid2PreviewCheck")]
            public MgMonoControl ColorPickerDroid2PreviewCheck { get; private set; }

            [UiTag("ColorPickerDroid3PreviewCheck")]
            public MgMonoControl ColorPickerDroid3PreviewCheck { get; private set; }

            [UiTag("ColorPickerMalePreviewCheck")]
            public MgMonoControl ColorPickerMalePreviewCheck { get; private set; }

            [UiTag("ColorPickerFemalePreviewCheck")]
            public MgMonoControl ColorPickerFemalePreviewCheck { get; private set; }

            /// <summary>
            /// Panels 1 to 3 are never toggled; only panels 4 and 5 are hidden for droids.
            /// </summary>
            [UiTag("Color1Panel")]
            public MgMonoControl Color1Panel { get; private set; }

            /// <summary>
            /// Each ColorNPicker button is wrapped by the MgColorButton factory in Construct.
            /// </summary>
            [UiTag("Color1Picker")]
            public MgButton Color1Picker { get; private set; }

            /// <summary>
            /// Labels 1 to 3 are rewritten on each model change; labels 4 and 5 only in the human
            /// branch.
            /// </summary>
            [UiTag("Color1Label")]
            public MgText Color1Label { get; private set; }

            [UiTag("Color2Panel")]
            public MgMonoControl Color2Panel { get; private set; }

            [UiTag("Color2Picker")]
            public MgButton Color2Picker { get; private set; }

            [UiTag("Color2Label")]
            public MgText Color2Label { get; private set; }

            [UiTag("Color3Panel")]
            public MgMonoControl Color3Panel { get; private set; }

            [UiTag("Color3Picker")]
            public MgButton Color3Picker { get; private set; }

            [UiTag("Color3Label")]
            public MgText Color3Label { get; private set; }

            /// <summary>
            /// Panel 4 holds the hair picker, shown only while a human model is selected.
            /// </summary>
            [UiTag("Color4Panel")]
            public MgMonoControl Color4Panel { get; private set; }

            [UiTag("Color4Picker")]
            public MgButton Color4Picker { get; private set; }

            [UiTag("Color4Label")]
            public MgText Color4Label { get; private set; }

            /// <summary>
            /// Panel 5 holds the skin picker, shown only while a human model is selected.
            /// </summary>
            [UiTag("Color5Panel")]
            public MgMonoControl Color5Panel { get; private set; }

            [UiTag("Color5Picker")]
            public MgButton Color5Picker { get; private set; }

            [UiTag("Color5Label")]
            public MgText Color5Label { get; private set; }
        }

        /// <summary>
        /// The Zenject factory's RectTransform argument is what Construct receives as root when a
        /// screen is created.
        /// </summary>
        public class Factory : PlaceholderFactory<RectTransform, AvatarSettingsScreen>
        {
        }
    }
}
