namespace ModestTree.Util
{
    /// <summary>
    /// These are type names specific to Unity objects -- as opposed to
    /// built-in properties of the Ui root.  We seperate these from the builtin ones
    /// so that if us, or the client wants to implement a new control they can
    /// do so without having to rely on the central list
    /// </summary>
    public static class UiStandardTypes
    {
        /// <summary>
        /// Type names are all lowercase and differ in case from the property keys, so a type string
        /// must be written exactly as shown here.
        /// </summary>
        public const string Panel = "panel";
        public const string Image = "image";
        public const string RawImage = "rawimage";
        public const string Button = "button";
        public const string Text = "text";
        /// <summary>
        /// Several type names differ from their constant names: TextBox is "inputfield", ColorBlock
        /// is "colortransition", SpriteState is "spritetransition", TreeList is "tree", and
        /// ScrollRect is "scrollview".
        /// </summary>
        public const string TextBox = "inputfield";
        public const string Toggle = "toggle";
        public const string Color = "color";
        public const string ColorBlock = "colortransition";
        public const string Sprite = "sprite";
        public const string SpriteState = "spritetransition";
        public const string Value = "value";
        public const string ColorImage = "colorimage";
        public const string Dropdown = "dropdown";
        public const string ScrollPanel = "scrollpanel";
        public const string LayoutGroup = "layoutgroup";
        public const string GridLayout = "gridlayout";
        /// <summary>
        /// ScrollBar is the type name "scrollbar"; UiControlPropertyNames.Scrollbar is a separate
        /// property key, "Scrollbar".
        /// </summary>
        public const string ScrollBar = "scrollbar";
        public const string Slider = "slider";
        public const string SubUiPanel = "subuipanel";
        public const string List = "list";
        public const string TreeList = "tree";
        public const string Placeholder = "placeholder";
        public const string Tab = "tab";
        public const string ScrollRect = "scrollview";
    }
}
