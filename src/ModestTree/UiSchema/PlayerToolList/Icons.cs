/*
 * Gathers the string names of the player tool icons in one class, covering screenshot variants,
 * drawing and shape tools, beacon variants, pointer, highlight, visibility and undo among others.
 * Twenty-seven icon names follow the GlobalId and UiKey pair. Every value repeats its identifier,
 * and callers compiled against these consts carry the text rather than a link to the field.
 */
namespace ModestTree.UiSchema.PlayerToolList
{
    public static class Icons
    {
        public const string  GlobalId =  "Icons";
        public const string  UiKey =  "PlayerToolList@Icons";
        public const string  FocalPointIcon =  "FocalPointIcon";
        public const string  ScreenshotIcon =  "ScreenshotIcon";
        public const string  ScreenshotPlayerUiIcon =  "ScreenshotPlayerUiIcon";
        /// <summary>
        /// ScreenshotPlayerUiIcon and ScreenshotEnableIcon are constants of their own beside
        /// ScreenshotIcon, with no built-in link between them.
        /// </summary>
        public const string  ScreenshotEnableIcon =  "ScreenshotEnableIcon";
        public const string  GlowToolIcon =  "GlowToolIcon";
        public const string  ColorBoxIcon =  "ColorBoxIcon";
        public const string  FillColorToolIcon =  "FillColorToolIcon";
        public const string  SelectionToolIcon =  "SelectionToolIcon";
        public const string  FreeGrabToolIcon =  "FreeGrabToolIcon";
        public const string  DrawShapeToolIcon =  "DrawShapeToolIcon";
        public const string  DrawToolIcon =  "DrawToolIcon";
        public const string  DrawToolThicknessIcon =  "DrawToolThicknessIcon";
        public const string  DeleteIcon =  "DeleteIcon";
        public const string  BeaconToolIcon =  "BeaconToolIcon";
        /// <summary>
        /// The beacon entries are five flat names. The class keeps no grouping, so these variants
        /// are told apart only by their text.
        /// </summary>
        public const string  BeaconToolHighlightIcon =  "BeaconToolHighlightIcon";
        public const string  BeaconToolCircleIcon =  "BeaconToolCircleIcon";
        public const string  BeaconToolArcIcon =  "BeaconToolArcIcon";
        public const string  BeaconToolLineIcon =  "BeaconToolLineIcon";
        public const string  ForceTeleportToolIcon =  "ForceTeleportToolIcon";
        public const string  LaserPointerToolIcon =  "LaserPointerToolIcon";
        public const string  HighlightToolIcon =  "HighlightToolIcon";
        public const string  XRayToolIcon =  "XRayToolIcon";
        public const string  ColorToolIcon =  "ColorToolIcon";
        public const string  ClearEffectsToolIcon =  "ClearEffectsToolIcon";
        /// <summary>
        /// VisibilityToolIcon and VisibilityToolHideIcon are distinct strings, and nothing here
        /// decides which one applies.
        /// </summary>
        public const string  VisibilityToolIcon =  "VisibilityToolIcon";
        public const string  VisibilityToolHideIcon =  "VisibilityToolHideIcon";
        public const string  UndoToolIcon =  "UndoToolIcon";

    }
}
