/*
 * Has the same children as OkayDialog, OkeyLabel included, plus DontShowToggle. GlobalId and UiKey
 * differ.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class OkayDoNotShowAgainDialog
    {
        public const string  GlobalId =  "OkayDoNotShowAgainDialog";
        public const string  UiKey =  "Popups@OkayDoNotShowAgainDialog";
        public const string  OkayButton =  "OkayButton";
        public const string  OkeyLabel =  "OkeyLabel";
        public const string  Content =  "Content";
        public const string  DontShowToggle =  "DontShowToggle";

    }
}
