/*
 * Holds the two string constants that identify the OpenFileButtonGrey element.
 */
namespace ModestTree.UiSchema.OpenFileButtonGrey
{
    public static class OpenFileButtonGrey
    {
        public const string  GlobalId =  "OpenFileButtonGrey";
        public const string  UiKey =  "OpenFileButtonGrey@OpenFileButtonGrey";

    }
}
