/*
 * Declares an empty Save class whose type alone is its content.
 */
namespace ModestTree.Mellevo
{
    public static class DocumentPopupCommands
    {
        public class Save
        {
        }
    }
}
