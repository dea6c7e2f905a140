/*
 * Builds a placeholder control by constructing a whole separate UI layout and returning that
 * layout's root control in place of a locally created one. CreateControl works out which layout to
 * build from the Id property and builds it through the injected UiBuilder. When the placeholder
 * itself has an id, it links the child layout's registry under that id, so the layout's objects
 * can be reached from the parent registry. ApplyProperties then lets a selectable root pick up
 * extra target graphics.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
    // $Id="aipv2rkv"
    public class UiPlaceholderBuilder
        : UiControlBuilderBase<MgMonoControl>
    {
        UiBuilder _builder;

        [Inject]
        public UiPlaceholderBuilder(UiBuilder builder)
        {
            _builder = builder;
        }

        public static class PropertyNames
        {
            public const string Id = "Id";
            public const string TargetImage = "TargetImage";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.Id);
            properties.Add(PropertyNames.TargetImage);
        }

        protected override MgMonoControl CreateControl(
            UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // The Id property is parsed into a layout key, with the current root's FileId passed
            // as the fallback file.
            var childRootKeyPair = UiKeyPair.ParseWithFallback(
                info.GetProperty<string>(PropertyNames.Id), rootKeyPair.FileId);
            var childRegistry = _builder.BuildUi(null, childRootKeyPair, true);

            if (info.Id != null)
            {
                // A placeholder without an id still builds its layout, but that layout's objects
                // are then not added to the parent registry.
                objectRegistry.AddSubRegistry(info.Id, childRegistry);
            }

            // In this case we want to return a object from a completely separate UI
            // layout, which could either be another instance of the same UI or an
            // entirely different UI
            return childRegistry.GetRoot<MgMonoControl>();
        }

        protected override void ApplyProperties(MgMonoControl control
            , UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);
            if ((object)control is MgSelectable && info.HasProperty(PropertyNames.TargetImage))
            {
                var selectable = (object)control as MgSelectable;
                var graphics = info.GetProperties<MgGraphic>(PropertyNames.TargetImage);
                // AddRange appends to whatever target graphics the root already has rather than
                // replacing them.
                selectable.targetGraphics.AddRange(graphics);
            }
        }
    }
}
