/*
 * Names the yes, no and cancel buttons, each with a label, and the Content area. CancelButton and
 * CancelLabel carry the same text as in DeleteDialog.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class YesNoCancelDialog
    {
        public const string  GlobalId =  "YesNoCancelDialog";
        public const string  UiKey =  "Popups@YesNoCancelDialog";
        public const string  YesButton =  "YesButton";
        public const string  YesLabel =  "YesLabel";
        public const string  NoButton =  "NoButton";
        public const string  NoLabel =  "NoLabel";
        public const string  CancelButton =  "CancelButton";
        public const string  CancelLabel =  "CancelLabel";
        public const string  Content =  "Content";

    }
}
