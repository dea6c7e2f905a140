/*
 * Names the delete dialog's delete and cancel buttons with their labels, and a Content area. Every
 * value repeats its identifier.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class DeleteDialog
    {
        public const string  GlobalId =  "DeleteDialog";
        public const string  UiKey =  "Popups@DeleteDialog";
        public const string  DeleteButton =  "DeleteButton";
        public const string  DeleteLabel =  "DeleteLabel";
        public const string  CancelButton =  "CancelButton";
        public const string  CancelLabel =  "CancelLabel";
        public const string  Content =  "Content";

    }
}
