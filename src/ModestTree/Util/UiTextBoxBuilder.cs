/*
 * Builds MgInputField text boxes from UI object descriptions. GetValidProperties lists the
 * accepted property names, InitProperties sets defaults, and ApplyProperties then applies whatever
 * the description supplies on top of those defaults. Each override calls its base first.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiTextBoxBuilder : UiControlBuilderBase<MgInputField>
    {
        [Inject]
        public UiTextBoxBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string AllowScroll = "AllowScroll";
            public const string Masked = "Masked";
            public const string PlaceholderText = "PlaceholderText";
            public const string Text = "Text";
            public const string LineType = "LineType";
            public const string MultiLine = "MultiLine";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.PlaceholderText);
            properties.Add(PropertyNames.Text);

            properties.Add(PropertyNames.LineType);
            properties.Add(PropertyNames.MultiLine);
            properties.Add(PropertyNames.AllowScroll);

            properties.Add(PropertyNames.Masked);

            properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenUp);
            properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenDown);
            properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenLeft);
            properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenRight);
        }

        protected override void InitProperties(MgInputField control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);

            // Standard content starts as single-line; MultiLine or LineType in ApplyProperties can
            // override this.
            if (control.contentType == MgInputField.ContentTypes.Standard)
            {
                control.lineType = MgInputField.LineType.SingleLine;
            }

            // 2.0 / 1.25 gives a caret blink rate of 1.6.
            control.caretBlinkRate = 2.0f / 1.25f;
        }

        protected override void ApplyProperties(MgInputField control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            // Text and PlaceholderText name existing MgText objects that become the field's text
            // display and placeholder.
            info.ApplyProperty<MgText>(PropertyNames.Text, value => control.textComponent = value);
            info.ApplyProperty<MgText>(PropertyNames.PlaceholderText, value => control.placeholder = value);

            // MultiLine true gives MultiLineNewline and false gives SingleLine. LineType is
            // applied later, for Standard content only, so when both are given LineType wins on
            // Standard fields.
            info.ApplyProperty<bool>(PropertyNames.MultiLine, value => control.lineType = value ? MgInputField.LineType.MultiLineNewline : MgInputField.LineType.SingleLine);
            // The literal equals PropertyNames.AllowScroll.
            info.ApplyProperty<bool>("AllowScroll", value => control.AllowScroll = value);

            MguiUiBuilderUtil.ApplyFitToChildrenProperties(control, info);

            if (control.contentType == MgInputField.ContentTypes.Standard)
            {
                info.ApplyProperty<MgInputField.LineType>(PropertyNames.LineType, value => control.lineType = value);
            }

            // Masked defaults to false; when true, a new MgMask is added to the field with its
            // graphic left visible.
            if (info.GetProperty<bool>(PropertyNames.Masked, false))
            {
                control.gameObject.AddComponent<MgMask>().showMaskGraphic = true;
            }
        }
    }
}
