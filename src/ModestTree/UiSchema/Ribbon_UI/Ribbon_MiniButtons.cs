/*
 * Constants for Ribbon_MiniButtons under the Ribbon_UI prefix; its three entry names also appear,
 * with equal values, in Ribbon_Root.
 */
namespace ModestTree.UiSchema.Ribbon_UI
{
    public static class Ribbon_MiniButtons
    {
        public const string GlobalId = "Ribbon_MiniButtons";
        public const string UiKey = "Ribbon_UI@Ribbon_MiniButtons";
        public const string Play_ph = "Play_ph";
        public const string PlayButton = "PlayButton";
        public const string StopButton = "StopButton";
    }
}
