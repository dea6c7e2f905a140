/*
 * Gives the parts-list effects bar its identifier, its group-prefixed key and the names of its
 * three toggles as constants.
 */
namespace ModestTree.UiSchema.PartsList
{
    public static class PartEffectsBar
    {
        public const string  GlobalId =  "PartEffectsBar";
        public const string  UiKey =  "PartsList@PartEffectsBar";
        public const string  VisibilityToggle =  "VisibilityToggle";
        public const string  HighlightToggle =  "HighlightToggle";
        public const string  FocusToggle =  "FocusToggle";

    }
}
