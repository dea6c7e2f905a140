namespace ModestTree.Mellevo
{
    // These are generic edit hints that can be applied to any class property
    // They are not specialized for Talsalio even though Talsalio editors know how to process them
    // Use string constants instead of enums here so that we can easily provide custom lists
    public static class CommonEditHints
    {
        /// <summary>
        /// The hint keys are plain strings, so a key that is misspelt matches nothing and raises no
        /// error.
        /// </summary>
        public const string DisplayName = "DisplayName";
        public const string EditorType = "EditorType";
        public const string EditorId = "EditorId";
        public const string ReadOnly = "ReadOnly";
        public const string Category = "Category";
        public const string PropertyView = "PropertyView";
        public const string PropertyProvider = "PropertyProvider";
        public const string SortOrder = "SortOrder";
        public const string Decorator = "Decorator";
        public const string CategorySortOrder = "CategorySortOrder";
        public const string CategoryClosedByDefault = "CategoryClosedByDefault";
        /// <summary>
        /// Condition, Hidden and ReadOnly are separate keys, so each is checked on its own.
        /// </summary>
        public const string Condition = "Condition";
        public const string Hidden = "Hidden";
        public const string Tooltip = "Tooltip";
        public const string DefaultValue = "DefaultValue";
        public const string Min = "Min";
        public const string Max = "Max";
        public const string CollectionItem = "CollectionItem";
        public const string AvailableValues = "AvailableValues";
        public const string Revert = "Revert";
        public const string UnsetValueDisplayText = "UnsetValueDisplayText";
        public const string Execution = "Execution";
        public const string PassThroughEditorId = "PassThroughEditorId";
        public const string HasAlpha = "HasAlpha";
    }
}
