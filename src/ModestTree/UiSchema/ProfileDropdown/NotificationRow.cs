/*
 * Names a notification row: an upper line, a label, an underline, and three button groups for call
 * ended, call started and room invite, each group with its own buttons.
 */
namespace ModestTree.UiSchema.ProfileDropdown
{
    public static class NotificationRow
    {
        public const string  GlobalId =  "NotificationRow";
        public const string  UiKey =  "ProfileDropdown@NotificationRow";
        public const string  UpperLine =  "UpperLine";
        public const string  txt_label =  "txt_label";
        public const string  CallEndedButtons =  "CallEndedButtons";
        public const string  CallEndedDismissButton =  "CallEndedDismissButton";
        public const string  CallStartedButtons =  "CallStartedButtons";
        public const string  CallDismissButton =  "CallDismissButton";
        public const string  CallJoinButton =  "CallJoinButton";
        /// <summary>
        /// The room invite group has three buttons (dismiss, accept and join), while the
        /// call-started group has two and the call-ended group has one.
        /// </summary>
        public const string  RoomInviteButtons =  "RoomInviteButtons";
        public const string  RoomDismissButton =  "RoomDismissButton";
        public const string  RoomAcceptButton =  "RoomAcceptButton";
        public const string  RoomJoinButton =  "RoomJoinButton";
        public const string  Underline =  "Underline";

    }
}
