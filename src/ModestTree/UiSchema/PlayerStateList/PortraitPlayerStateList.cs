/*
 * Portrait variant of the state list. It names only the StateList child, unlike PlayerStateList.
 */
namespace ModestTree.UiSchema.PlayerStateList
{
    public static class PortraitPlayerStateList
    {
        public const string  GlobalId =  "PortraitPlayerStateList";
        public const string  UiKey =  "PlayerStateList@PortraitPlayerStateList";
        public const string  StateList =  "StateList";

    }
}
