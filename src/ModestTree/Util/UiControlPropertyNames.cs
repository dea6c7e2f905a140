/*
 * Defines a static class of string constants that name the properties a UI control definition can
 * carry, grouped by the kind of control they configure. Because they are C# const fields, each
 * value is copied into any assembly that uses it at compile time, so changing a value here means
 * those callers must be rebuilt. Every value shown is distinct under exact string comparison,
 * which keeps the keys from colliding. Keep it that way when adding new names.
 */
namespace ModestTree.Util
{
    /// <summary>
    /// These are property names specific to Unity objects -- as opposed to
    /// built-in properties of the Ui root.  We seperate these from the builtin ones
    /// so that if us, or the client wants to implement a new control they can
    /// do so without having to rely on the central list
    /// </summary>
    public static class UiControlPropertyNames
    {
        /// <summary>
        /// These six keys cover a selectable control's transition settings: one per visual state,
        /// plus the color multiplier and the fade time between states.
        /// </summary>
        public const string Normal = "Normal";
        public const string Highlighted = "Highlighted";
        public const string Pressed = "Pressed";
        public const string Disabled = "Disabled";
        public const string ColorMultiplier = "ColorMultiplier";
        public const string FadeDuration = "FadeDuration";

        /// <summary>
        /// Here, as in several places below, the identifier and the key string differ; for example,
        /// HorizontalAnchor holds "HAlign". Lookups must use the string value, not the field name.
        /// </summary>
        public const string HorizontalAnchor = "HAlign";
        public const string VerticalAnchor = "VAlign";
        public const string HPivot = "HPivot";
        public const string VPivot = "VPivot";
        public const string Rotation = "Rotation";

        public const string Interactable = "Interactable";

        public const string Tooltip = "Tooltip";

        /// <summary>
        /// The dropdown keys hold the shorter strings "CaptionText", "CaptionImage" and "Template",
        /// without the DropDown prefix the identifiers carry.
        /// </summary>
        public const string DropDownCaptionText = "CaptionText";
        public const string DropDownCaptionImage = "CaptionImage";
        public const string DropDownTemplate = "Template";

        public const string Style = "Style";

        public const string Slices = "Slices";
        public const string FillCenter = "FillCenter";
        public const string Color = "Color";
        public const string BackgroundColor = "BackgroundColor";

        /// <summary>
        /// HorzScrollbar and VertScrollbar ("HScrollbar", "VScrollbar") are separate keys from
        /// HorizontalScrollbar and VerticalScrollbar further down. Renaming one pair to match the
        /// other would merge keys that are now distinct.
        /// </summary>
        public const string Scrollable = "Scrollable";
        public const string HorzScrollbar = "HScrollbar";
        public const string VertScrollbar = "VScrollbar";
        /// <summary>
        /// ContentPanel holds "Content", while ScrollViewContentPanel holds "ContentPanel". The
        /// names look alike, but the two keys are different strings.
        /// </summary>
        public const string ContentPanel = "Content";
        public const string RowTemplate = "RowTemplate";

        public const string Masked = "Masked";
        public const string AllowScroll = "AllowScroll";

        public const string FitToChildrenUp = "FitToChildrenUp";
        public const string FitToChildrenDown = "FitToChildrenDown";
        public const string FitToChildrenLeft = "FitToChildrenLeft";
        public const string FitToChildrenRight = "FitToChildrenRight";
        public const string FitMinHeight = "FitMinHeight";
        public const string FitMinWidth = "FitMinWidth";
        public const string FitVPadding = "FitVPadding";
        public const string FitHPadding = "FitHPadding";
        public const string Id = "Id";
        public const string Size = "Size";

        public const string HandleRect = "HandleRect";
        public const string HandleRectRoot = "HandleRectRoot";
        public const string Direction = "Direction";
        public const string TargetImage = "TargetImage";
        public const string Transition = "Transition";
        public const string FillRect = "FillRect";
        public const string MaxValue = "MaxValue";
        public const string MinValue = "MinValue";

        /// <summary>
        /// These keys cover text and input-field settings. VerticalTextAlign, HorizontalWrap and
        /// VerticalWrap hold the abbreviated strings "VTextAlign", "HWrap" and "VWrap".
        /// </summary>
        public const string Text = "Text";
        public const string PlaceholderText = "PlaceholderText";
        public const string MultiLine = "MultiLine";
        public const string LineType = "LineType";
        public const string BestFit = "BestFit";
        public const string ExpandRectWidth = "ExpandRectWidth";
        public const string ExpandRectHeight = "ExpandRectHeight";
        public const string VerticalTextAlign = "VTextAlign";
        public const string HorizontalWrap = "HWrap";
        public const string VerticalWrap = "VWrap";
        /// <summary>
        /// LocalizedText is stored as "LocText" and is a separate key from Text.
        /// </summary>
        public const string LocalizedText = "LocText";

        /// <summary>
        /// The toggle keys drop the Toggle prefix in most values; for example, ToggleIsOn is "IsOn"
        /// and ToggleCheck is "Check". ToggleTransition is the exception and keeps the prefix.
        /// </summary>
        public const string ToggleTransition = "ToggleTransition";
        public const string ToggleIsOn = "IsOn";
        public const string ToggleCheck = "Check";
        public const string ToggleMulti = "Multi";
        public const string ToggleUncheck = "Uncheck";

        public const string ToggleCheckTransition = "CheckTransition";
        public const string ToggleDashTransition = "DashTransition";
        public const string ToggleUncheckTransition = "UncheckTransition";

        /// <summary>
        /// Scrollbar ("Scrollbar") differs from the HScrollbar/VScrollbar and
        /// HorizontalScrollbar/VerticalScrollbar keys.
        /// </summary>
        public const string Scrollbar = "Scrollbar";

        public const string TabContentPanel = "TabContentPanel";
        public const string TabTogglePanel = "TabTogglePanel";
        public const string TabToggleTemplate = "TabToggleTemplate";
        /// <summary>
        /// TabPage holds the plural "TabPageTemplates", not "TabPage".
        /// </summary>
        public const string TabPage = "TabPageTemplates";

        public const string ShowMaskGraphic = "ShowMaskGraphic";
        /// <summary>
        /// These are the scroll-view scrollbar keys, with a visibility key for each axis. They are
        /// kept apart from the shorter HScrollbar/VScrollbar keys above.
        /// </summary>
        public const string HorizontalScrollbar = "HorizontalScrollbar";
        public const string VerticalScrollbar = "VerticalScrollbar";
        public const string HorizontalScrollbarVisibility = "HorizontalScrollbarVisibility";
        public const string VerticalScrollbarVisibility = "VerticalScrollbarVisibility";

        public const string HorizontalScrolling = "HorizontalScrolling";
        public const string VerticalScrolling = "VerticalScrolling";
        public const string MovementType = "MovementType";
        public const string Elasticity = "Elasticity";
        public const string Inertia = "Inertia";
        public const string DecelerationRate = "DecelerationRate";

        /// <summary>
        /// ScrollViewViewportPanel holds just "Viewport".
        /// </summary>
        public const string ScrollViewContentPanel = "ContentPanel";
        public const string ScrollViewViewportPanel = "Viewport";

        public const string LayoutType = "LayoutType";
        public const string LayoutMethod = "LayoutMethod";
        public const string CellWidth = "CellWidth";
        public const string CellHeight = "CellHeight";
        public const string HSpacing = "HSpacing";
        public const string VSpacing = "VSpacing";
        public const string FitToChildren = "FitToChildren";

        public const string PaddingLeft = "PaddingLeft";
        public const string PaddingRight = "PaddingRight";
        public const string PaddingTop = "PaddingTop";
        public const string PaddingBottom = "PaddingBottom";
        public const string Spacing = "Spacing";

        public const string CellSizeX = "CellSizeX";
        public const string CellSizeY = "CellSizeY";
        public const string SpacingX = "SpacingX";
        public const string SpacingY = "SpacingY";

        /// <summary>
        /// ControlSize holds "ControlChildSize".
        /// </summary>
        public const string ControlSize = "ControlChildSize";

        public const string StartCorner = "StartCorner";
        public const string StartAxis = "StartAxis";

        public const string Constraint = "Constraint";
        public const string ConstraintCount = "ConstraintCount";

        // Font keys

        public const string ResourceName = "ResourceName";
        /// <summary>
        /// Align is its own key, separate from HAlign, VAlign and VTextAlign.
        /// </summary>
        public const string Align = "Align";
        /// <summary>
        /// The identifiers Fontsize, Fontstyle and Fontfamily use lowercase inner letters, but
        /// their values are "FontSize", "FontStyle" and "FontFamily".
        /// </summary>
        public const string Fontsize = "FontSize";
        public const string Fontstyle = "FontStyle";
        public const string Fontfamily = "FontFamily";

        public const string PreserveAspect = "PreserveAspect";
    }
}
