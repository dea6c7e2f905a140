/*
 * Constants for the StatesTab entry: list and background are lower case, and the master-state
 * group has a toggle, two icons, a select and a text name.
 */
namespace ModestTree.UiSchema.StatesTab
{
    public static class StatesTab
    {
        public const string GlobalId = "StatesTab";
        public const string UiKey = "StatesTab@StatesTab";
        public const string list = "list";
        public const string MasterStateToggle = "MasterStateToggle";
        public const string HideMasterStateIcon = "HideMasterStateIcon";
        public const string ShowMasterStateIcon = "ShowMasterStateIcon";
        public const string MasterStateSelect = "MasterStateSelect";
        public const string MasterStateText = "MasterStateText";
        /// <summary>
        /// NewButton_ph keeps its _ph suffix in the value.
        /// </summary>
        public const string NewButton_ph = "NewButton_ph";
        public const string background = "background";
    }
}
