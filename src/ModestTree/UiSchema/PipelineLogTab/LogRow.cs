/*
 * Names one row of the pipeline log and its parts: an icon, three spr_ entries, a label, a bar
 * panel with progress and spinner bars, and a background with default and error colors.
 */
namespace ModestTree.UiSchema.PipelineLogTab
{
    public static class LogRow
    {
        public const string  GlobalId =  "LogRow";
        public const string  UiKey =  "PipelineLogTab@LogRow";
        public const string  img_Icon =  "img_Icon";
        public const string  spr_Expanded =  "spr_Expanded";
        public const string  spr_Collapsed =  "spr_Collapsed";
        public const string  spr_Leaf =  "spr_Leaf";
        public const string  txt_label =  "txt_label";
        public const string  BarPanel =  "BarPanel";
        public const string  ProgressBar =  "ProgressBar";
        public const string  SpinnerBar =  "SpinnerBar";
        public const string  Background =  "Background";
        /// <summary>
        /// BackgroundColorDefault and BackgroundColorError are separate names, and nothing here
        /// selects between them.
        /// </summary>
        public const string  BackgroundColorDefault =  "BackgroundColorDefault";
        public const string  BackgroundColorError =  "BackgroundColorError";

    }
}
