/*
 * Lists the names used by the pipeline log tab: a button panel with expand, collapse and clear
 * buttons and their texts, a filter dropdown, an error count, the log list with a detail text area
 * and scroll panel, dividers and a background.
 */
namespace ModestTree.UiSchema.PipelineLogTab
{
    /// <summary>
    /// The class shares its name with its namespace, so outside code may need
    /// ModestTree.UiSchema.PipelineLogTab.PipelineLogTab to reach it.
    /// </summary>
    public static class PipelineLogTab
    {
        public const string  GlobalId =  "PipelineLogTab";
        public const string  UiKey =  "PipelineLogTab@PipelineLogTab";
        public const string  ButtonPanel =  "ButtonPanel";
        public const string  ExpandButton =  "ExpandButton";
        public const string  ExpandButtonText =  "ExpandButtonText";
        public const string  CollapseButton =  "CollapseButton";
        public const string  CollapseButtonText =  "CollapseButtonText";
        public const string  ClearButton =  "ClearButton";
        public const string  ClearButtonText =  "ClearButtonText";
        public const string  FilterDropdown =  "FilterDropdown";
        public const string  ErrorCount =  "ErrorCount";
        public const string  LogPanel =  "LogPanel";
        public const string  LogMessageList =  "LogMessageList";
        public const string  LogDetailTextPanel =  "LogDetailTextPanel";
        public const string  LogDetailText =  "LogDetailText";
        public const string  LogDetailScrollPanel =  "LogDetailScrollPanel";
        public const string  ScrollPanelBackground =  "ScrollPanelBackground";
        public const string  BottomDivider =  "BottomDivider";
        public const string  TopDivider =  "TopDivider";
        /// <summary>
        /// The lowercase background is a separate text from the capitalised Background used in
        /// LogRow.
        /// </summary>
        public const string  background =  "background";

    }
}
