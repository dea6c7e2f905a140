namespace ModestTree.Mellevo.Explorer
{
    // The kinds of message that PopupController.DisplayNotification shows.
    public static class NotificationPopup
    {
        public enum DiffuseTypes
        {
            Warning,
        }
    }
}
