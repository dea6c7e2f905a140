/*
 * Configures MgDropdown controls from UI object descriptions, in two concrete variants that differ
 * only in the type of their caption. The abstract base registers the accepted property names. Its
 * ApplyProperties wires the list, the open/close button and the caption after the selectable base
 * has applied its own properties. Each subclass supplies IsEditable, which decides whether the
 * CaptionText key is looked up as an editable IMgInputField or as a read-only IMgText.
 */
using System.Collections.Generic;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Util
{
    public class UiDropdownBuilder : UiDropdownBuilderBase
    {
        protected override bool IsEditable
        {
            get
            {
                return false;
            }
        }
    }

    public class UiEditableDropdownBuilder : UiDropdownBuilderBase
    {
        protected override bool IsEditable
        {
            get
            {
                return true;
            }
        }
    }

    public abstract class UiDropdownBuilderBase : UiSelectableBuilder<MgDropdown>
    {
        [Inject]
        public UiDropdownBuilderBase()
        {
        }

        /// <summary>
        /// Read in ApplyProperties to choose between the IMgInputField and the IMgText binding for
        /// CaptionText.
        /// </summary>
        protected abstract bool IsEditable
        {
            get;
        }

        /// <summary>
        /// The constants DropDownListContent and DropdownInteractButton map to the keys
        /// "ListContent" and "InteractButton", so these constant names differ from the keys written
        /// in the description.
        /// </summary>
        public static class PropertyNames
        {
            public const string CaptionImage = "CaptionImage";
            public const string CaptionText = "CaptionText";
            public const string DropDownListContent = "ListContent";
            public const string DropdownInteractButton = "InteractButton";
            public const string ItemText = "templatelabel";
            public const string ItemTemplate = "ItemTemplate";
            public const string VerticalScrollbar = "VerticalScrollbar";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.ItemTemplate);
            properties.Add(PropertyNames.VerticalScrollbar);
            properties.Add(PropertyNames.CaptionText);
            properties.Add(PropertyNames.CaptionImage);
            properties.Add(PropertyNames.DropDownListContent);
        }

        protected override void ApplyProperties(
            MgDropdown rawControl, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // The same object viewed through IMgDropdown; the caption callbacks below set their
            // members through this view.
            IMgDropdown control = rawControl;

            base.ApplyProperties(rawControl, info, rootKeyPair, objectRegistry);

            rawControl.ListControl = info.GetProperty<IMgList>(PropertyNames.DropDownListContent);
            // The list's GameObject is deactivated as soon as the list is assigned, so the
            // dropdown starts closed.
            rawControl.ListControl.gameObject.SetActive(false);
            rawControl.ListOpenCloseButton = info.GetProperty<IMgButton>(PropertyNames.DropdownInteractButton);

            // Both branches read the same CaptionText key, and the type requested decides what the
            // value must be. In the editable case the input field's text and placeholder graphics
            // are added as target graphics. In the read-only case the text itself is added.
            if (IsEditable)
            {
                info.ApplyProperty<IMgInputField>(
                    PropertyNames.CaptionText, (IMgInputField value) =>
                    {
                        control.CaptionInputField = value;
                        // These casts need both the text component and the placeholder to be
                        // UnityEngine.UI.Graphic instances.
                        control.AddTargetGraphic((UnityEngine.UI.Graphic)value.TextComponent);
                        control.AddTargetGraphic((UnityEngine.UI.Graphic)value.Placeholder);
                    });
            }
            else
            {
                info.ApplyProperty<IMgText>(
                    PropertyNames.CaptionText,
                    (IMgText value) =>
                    {
                        control.CaptionText = value;
                        control.AddTargetGraphic((UnityEngine.UI.Graphic)value);
                    }
                    );
            }

            // CaptionImage is accepted as a valid name but asserted absent, so a description that
            // declares it trips this assertion.
            Assert.That(!info.HasProperty(PropertyNames.CaptionImage));
        }
    }
}
