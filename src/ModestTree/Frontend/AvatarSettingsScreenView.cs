/*
 * Declares the control and image references for an avatar setup screen. It has a droid-or-human
 * choice made of two buttons with check and outline controls, and five preview variants (three
 * droids, a male and a female). Each variant appears twice: once in the type selection area and
 * once in the color picker area. Five color slots each have a panel, a picker button and a label.
 * Part images are keyed by UiTag2 with a preview name and a part name from UiSchema, so each image
 * is identified by that pair of strings. The class holds only fields and runs no logic.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using System;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class AvatarSettingsScreenView : UiView
    {
        /// <summary>
        /// String keys for the UiTag2 pairs below. The first ten name the preview containers, five
        /// Select and five ColorPicker; the rest name body parts. Every part key is used twice,
        /// once under its Select preview and once under its ColorPicker preview.
        /// </summary>
        static class UiSchema
        {
            /// <summary>
            /// Select keys and ColorPicker keys follow the same order: Droid1, Droid2, Droid3,
            /// Male, Female.
            /// </summary>
            public const string SelectDroid1Preview = "SelectDroid1Preview";
            public const string SelectDroid2Preview = "SelectDroid2Preview";
            public const string SelectDroid3Preview = "SelectDroid3Preview";
            public const string SelectMalePreview = "SelectMalePreview";
            public const string SelectFemalePreview = "SelectFemalePreview";

            /// <summary>
            /// These differ from the Select keys only in their prefix; the part keys below are
            /// shared by both.
            /// </summary>
            public const string ColorPickerDroid1Preview = "ColorPickerDroid1Preview";
            public const string ColorPickerDroid2Preview = "ColorPickerDroid2Preview";
            public const string ColorPickerDroid3Preview = "ColorPickerDroid3Preview";
            public const string ColorPickerMalePreview = "ColorPickerMalePreview";
            public const string ColorPickerFemalePreview = "ColorPickerFemalePreview";

            /// <summary>
            /// Each droid has three part keys and each human has five, so the five color slots
            /// declared later cover the largest part count.
            /// </summary>
            public const string Droid1Body = "Droid1Body";
            public const string Droid1Eyes = "Droid1Eyes";
            public const string Droid1Accent = "Droid1Accent";

            public const string Droid2Body = "Droid2Body";
            public const string Droid2Eyes = "Droid2Eyes";
            public const string Droid2Accent = "Droid2Accent";

            public const string Droid3Body = "Droid3Body";
            public const string Droid3Eyes = "Droid3Eyes";
            public const string Droid3Accent = "Droid3Accent";

            /// <summary>
            /// The male and female sets differ only in their fifth key, Tie versus Scarf; the image
            /// fields bound to these keys are named Accessory.
            /// </summary>
            public const string MaleHair = "MaleHair";
            public const string MaleSkin = "MaleSkin";
            public const string MaleSuit = "MaleSuit";
            public const string MaleShirt = "MaleShirt";
            public const string MaleTie = "MaleTie";

            /// <summary>
            /// Female keys mirror the male ones one for one, with Scarf in the place of Tie.
            /// </summary>
            public const string FemaleHair = "FemaleHair";
            public const string FemaleSkin = "FemaleSkin";
            public const string FemaleSuit = "FemaleSuit";
            public const string FemaleShirt = "FemaleShirt";
            public const string FemaleScarf = "FemaleScarf";
        }

        [UiTagRoot]
        public MgControl Root;
        public MgControl RootContainer;
        /// <summary>
        /// The droid and human choices each get a button, a check control and an outline control,
        /// declared in matching order.
        /// </summary>
        public MgButton SelectDroidButton;
        public MgControl SelectDroidPreviewCheck;
        /// <summary>
        /// The tag names the element as DroidPreviewOutline while the field is
        /// SelectDroidPreviewOutline; the human outline below follows the same pattern.
        /// </summary>
        [UiTag("DroidPreviewOutline")]
        public MgControl SelectDroidPreviewOutline;
        public MgButton SelectHumanButton;
        public MgControl SelectHumanPreviewCheck;
        [UiTag("HumanPreviewOutline")]
        public MgControl SelectHumanPreviewOutline;

        /// Color selection - color pickers for DroidCore and Human
        public MgButton ColorPickerDroid1PreviewButton;
        /// <summary>
        /// Buttons, checks and outlines for the color picker previews are each declared in the
        /// order Droid1, Droid2, Droid3, Male, Female.
        /// </summary>
        public MgButton ColorPickerDroid2PreviewButton;
        public MgButton ColorPickerDroid3PreviewButton;
        public MgButton ColorPickerMalePreviewButton;
        public MgButton ColorPickerFemalePreviewButton;
        /// <summary>
        /// One check control per color picker button above, in the same order.
        /// </summary>
        public MgControl ColorPickerDroid1PreviewCheck;
        public MgControl ColorPickerDroid2PreviewCheck;
        public MgControl ColorPickerDroid3PreviewCheck;
        public MgControl ColorPickerMalePreviewCheck;
        public MgControl ColorPickerFemalePreviewCheck;
        /// <summary>
        /// These outlines carry no tag, unlike the two selection outlines above.
        /// </summary>
        public MgControl Droid1PreviewOutline;
        public MgControl Droid2PreviewOutline;
        public MgControl Droid3PreviewOutline;
        public MgControl MalePreviewOutline;
        public MgControl FemalePreviewOutline;

        // Color chooser - currently hardcoded with 5 slots
        // Anything else should be done dynamically which is not currently supported
        public MgControl Color1Panel;
        /// <summary>
        /// Slots follow the pattern ColorNPanel, ColorNPicker and ColorNLabel, for N from 1 to 5.
        /// </summary>
        public MgButton Color1Picker;
        public MgText Color1Label;
        public MgControl Color2Panel;
        public MgButton Color2Picker;
        public MgText Color2Label;
        public MgControl Color3Panel;
        public MgButton Color3Picker;
        public MgText Color3Label;
        public MgControl Color4Panel;
        public MgButton Color4Picker;
        public MgText Color4Label;
        public MgControl Color5Panel;
        public MgButton Color5Picker;
        public MgText Color5Label;
        /// <summary>
        /// The tag NextScreenButton names the element, while the field itself is NextButton.
        /// </summary>
        [UiTag("NextScreenButton")]
        public MgButton NextButton;

        /// Type selection preview
        // Droid 1
        [UiTag2(UiSchema.SelectDroid1Preview, UiSchema.Droid1Body)]
        public MgImage SelectPreviewDroid1Body;

        /// <summary>
        /// This uses the same preview key as the body image above with a different part key; the
        /// pair, not either string alone, tells the images apart.
        /// </summary>
        [UiTag2(UiSchema.SelectDroid1Preview, UiSchema.Droid1Eyes)]
        public MgImage SelectPreviewDroid1Eyes;

        [UiTag2(UiSchema.SelectDroid1Preview, UiSchema.Droid1Accent)]
        public MgImage SelectPreviewDroid1Accent;

        // Droid 2
        [UiTag2(UiSchema.SelectDroid2Preview, UiSchema.Droid2Body)]
        public MgImage SelectPreviewDroid2Body;

        [UiTag2(UiSchema.SelectDroid2Preview, UiSchema.Droid2Eyes)]
        public MgImage SelectPreviewDroid2Eyes;

        [UiTag2(UiSchema.SelectDroid2Preview, UiSchema.Droid2Accent)]
        public MgImage SelectPreviewDroid2Accent;

        // Droid 3
        [UiTag2(UiSchema.SelectDroid3Preview, UiSchema.Droid3Body)]
        public MgImage SelectPreviewDroid3Body;

        [UiTag2(UiSchema.SelectDroid3Preview, UiSchema.Droid3Eyes)]
        public MgImage SelectPreviewDroid3Eyes;

        [UiTag2(UiSchema.SelectDroid3Preview, UiSchema.Droid3Accent)]
        public MgImage SelectPreviewDroid3Accent;

        // Male
        [UiTag2(UiSchema.SelectMalePreview, UiSchema.MaleHair)]
        public MgImage SelectPreviewMaleHair;

        [UiTag2(UiSchema.SelectMalePreview, UiSchema.MaleSkin)]
        public MgImage SelectPreviewMaleSkin;

        [UiTag2(UiSchema.SelectMalePreview, UiSchema.MaleSuit)]
        public MgImage SelectPreviewMaleSuit;

        [UiTag2(UiSchema.SelectMalePreview, UiSchema.MaleShirt)]
        public MgImage SelectPreviewMaleShirt;

        /// <summary>
        /// Bound to the MaleTie key although the field is called Accessory.
        /// </summary>
        [UiTag2(UiSchema.SelectMalePreview, UiSchema.MaleTie)]
        public MgImage SelectPreviewMaleAccessory;

        // Female
        [UiTag2(UiSchema.SelectFemalePreview, UiSchema.FemaleHair)]
        public MgImage SelectPreviewFemaleHair;

        [UiTag2(UiSchema.SelectFemalePreview, UiSchema.FemaleSkin)]
        public MgImage SelectPreviewFemaleSkin;

        [UiTag2(UiSchema.SelectFemalePreview, UiSchema.FemaleSuit)]
        public MgImage SelectPreviewFemaleSuit;

        [UiTag2(UiSchema.SelectFemalePreview, UiSchema.FemaleShirt)]
        public MgImage SelectPreviewFemaleShirt;

        /// <summary>
        /// The Scarf key sits behind an Accessory field name, matching the male Tie mapping above.
        /// </summary>
        [UiTag2(UiSchema.SelectFemalePreview, UiSchema.FemaleScarf)]
        public MgImage SelectPreviewFemaleAccessory;

        /// Color Preview Images
        // Droid 1
        [UiTag2(UiSchema.ColorPickerDroid1Preview, UiSchema.Droid1Body)]
        public MgImage ColorPickerDroid1Body;

        /// <summary>
        /// These use the same part keys as the selection images, but under the ColorPicker preview
        /// keys, so every part has one image in each area.
        /// </summary>
        [UiTag2(UiSchema.ColorPickerDroid1Preview, UiSchema.Droid1Eyes)]
        public MgImage ColorPickerDroid1Eyes;

        [UiTag2(UiSchema.ColorPickerDroid1Preview, UiSchema.Droid1Accent)]
        public MgImage ColorPickerDroid1Accent;

        // Droid 2
        [UiTag2(UiSchema.ColorPickerDroid2Preview, UiSchema.Droid2Body)]
        public MgImage ColorPickerDroid2Body;

        [UiTag2(UiSchema.ColorPickerDroid2Preview, UiSchema.Droid2Eyes)]
        public MgImage ColorPickerDroid2Eyes;

        [UiTag2(UiSchema.ColorPickerDroid2Preview, UiSchema.Droid2Accent)]
        public MgImage ColorPickerDroid2Accent;

        // Droid 3
        [UiTag2(UiSchema.ColorPickerDroid3Preview, UiSchema.Droid3Body)]
        public MgImage ColorPickerDroid3Body;

        [UiTag2(UiSchema.ColorPickerDroid3Preview, UiSchema.Droid3Eyes)]
        public MgImage ColorPickerDroid3Eyes;

        [UiTag2(UiSchema.ColorPickerDroid3Preview, UiSchema.Droid3Accent)]
        public MgImage ColorPickerDroid3Accent;

        // Male
        [UiTag2(UiSchema.ColorPickerMalePreview, UiSchema.MaleHair)]
        public MgImage ColorPickerMaleHair;

        [UiTag2(UiSchema.ColorPickerMalePreview, UiSchema.MaleSkin)]
        public MgImage ColorPickerMaleSkin;

        [UiTag2(UiSchema.ColorPickerMalePreview, UiSchema.MaleSuit)]
        public MgImage ColorPickerMaleSuit;

        [UiTag2(UiSchema.ColorPickerMalePreview, UiSchema.MaleShirt)]
        public MgImage ColorPickerMaleShirt;

        /// <summary>
        /// The Tie key again sits behind an Accessory name, mirroring SelectPreviewMaleAccessory.
        /// </summary>
        [UiTag2(UiSchema.ColorPickerMalePreview, UiSchema.MaleTie)]
        public MgImage ColorPickerMaleAccessory;

        // Female
        [UiTag2(UiSchema.ColorPickerFemalePreview, UiSchema.FemaleHair)]
        public MgImage ColorPickerFemaleHair;

        [UiTag2(UiSchema.ColorPickerFemalePreview, UiSchema.FemaleSkin)]
        public MgImage ColorPickerFemaleSkin;

        [UiTag2(UiSchema.ColorPickerFemalePreview, UiSchema.FemaleSuit)]
        public MgImage ColorPickerFemaleSuit;

        [UiTag2(UiSchema.ColorPickerFemalePreview, UiSchema.FemaleShirt)]
        public MgImage ColorPickerFemaleShirt;

        /// <summary>
        /// Last of the part images. Each area has nineteen, from three droids of three parts (9)
        /// plus two humans of five parts (10), which makes thirty-eight in all.
        /// </summary>
        [UiTag2(UiSchema.ColorPickerFemalePreview, UiSchema.FemaleScarf)]
        public MgImage ColorPickerFemaleAccessory;
    }
}
