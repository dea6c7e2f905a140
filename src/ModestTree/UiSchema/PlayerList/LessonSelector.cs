/*
 * Names the lesson selector, its message text, upper and lower buttons and lesson list, each value
 * equal to its identifier.
 */
namespace ModestTree.UiSchema.PlayerList
{
    public static class LessonSelector
    {
        public const string  GlobalId =  "LessonSelector";
        public const string  UiKey =  "PlayerList@LessonSelector";
        public const string  txt_Message =  "txt_Message";
        public const string  btn_upper =  "btn_upper";
        public const string  btn_lower =  "btn_lower";
        public const string  lst_lessons =  "lst_lessons";

    }
}
