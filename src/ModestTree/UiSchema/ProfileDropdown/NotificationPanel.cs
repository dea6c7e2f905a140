/*
 * Identifier, key, and the list panel and list names for the profile notification panel, with
 * values equal to identifiers.
 */
namespace ModestTree.UiSchema.ProfileDropdown
{
    public static class NotificationPanel
    {
        public const string  GlobalId =  "NotificationPanel";
        public const string  UiKey =  "ProfileDropdown@NotificationPanel";
        public const string  NotificiationListPanel =  "NotificiationListPanel";
        public const string  NotificationList =  "NotificationList";

    }
}
