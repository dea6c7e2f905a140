/*
 * Const strings for StatesListRow under the StatesTab key prefix, each entry value equal to its
 * identifier.
 */
namespace ModestTree.UiSchema.StatesTab
{
    public static class StatesListRow
    {
        public const string GlobalId = "StatesListRow";
        public const string UiKey = "StatesTab@StatesListRow";
        public const string StateName = "StateName";
        public const string StateDescription = "StateDescription";
        public const string StateNumber = "StateNumber";
        /// <summary>
        /// StateParentPanel and StateParent are separate values, as are StateButton,
        /// StateButtonTransition and StateButtonBorder; each full string is distinct.
        /// </summary>
        public const string StateParentPanel = "StateParentPanel";
        public const string StateParent = "StateParent";
        public const string StateButton = "StateButton";
        public const string StatePreview = "StatePreview";
        public const string SpriteNormal = "SpriteNormal";
        public const string StateButtonTransition = "StateButtonTransition";
        public const string StateButtonBorder = "StateButtonBorder";
    }
}
