/*
 * Supplies the global identifier of PanelWithBorder and a key prefixed with its namespace segment.
 */
namespace ModestTree.UiSchema.PanelWithBorder
{
    public static class PanelWithBorder
    {
        public const string  GlobalId =  "PanelWithBorder";
        public const string  UiKey =  "PanelWithBorder@PanelWithBorder";

    }
}
