/*
 * Names ActiveColor, DisabledColor and InputBackground for dialog content as string constants with
 * matching values.
 */
namespace ModestTree.UiSchema.Popups
{
    public static class DialogContent
    {
        public const string  GlobalId =  "DialogContent";
        public const string  UiKey =  "Popups@DialogContent";
        public const string  ActiveColor =  "ActiveColor";
        public const string  DisabledColor =  "DisabledColor";
        public const string  InputBackground =  "InputBackground";

    }
}
