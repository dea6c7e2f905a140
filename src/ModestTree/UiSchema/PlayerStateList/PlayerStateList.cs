/*
 * Names the state list and its current-state panel with title, next, previous and current-state
 * buttons.
 */
namespace ModestTree.UiSchema.PlayerStateList
{
    /// <summary>
    /// Shares its name with the namespace, so a fully qualified reference may be needed from
    /// outside.
    /// </summary>
    public static class PlayerStateList
    {
        public const string  GlobalId =  "PlayerStateList";
        public const string  UiKey =  "PlayerStateList@PlayerStateList";
        public const string  StateList =  "StateList";
        public const string  CurrentStatePanel =  "CurrentStatePanel";
        public const string  StateTitle =  "StateTitle";
        public const string  Next =  "Next";
        public const string  Previous =  "Previous";
        public const string  CurrentStateButton =  "CurrentStateButton";

    }
}
