using System;

namespace ModestTree.Common
{
    // The portal's user notifications as UserNotificationController polls them and
    // ServerMaintenanceController reads them.
    public partial class PortalHelper
    {
        public static class NotificationTypes
        {
            public const int FormUpdate = 1;
            public const int ServerMaintenance = 3;
        }

        public class ApiUserNotificationContainer
        {
            public UserNotification[] Items;
        }

        /// <summary>
        /// Two notifications are equal when id, type and read state all match, so a poll that sees
        /// a notice turn read replaces the stored one and one that sees no change leaves it.
        /// </summary>
        public class UserNotification : IEquatable<UserNotification>
        {
            public string id;
            public int type;
            public bool read;
            /// <summary>
            /// What the notice is about (for a room invite, the room's id) and when it was made,
            /// as the portal sends them; equality does not read them.
            /// </summary>
            public string subjectId;
            public string creationDate;

            public bool Equals(UserNotification other)
            {
                return other != null && id == other.id && type == other.type && read == other.read;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as UserNotification);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(id, type, read);
            }
        }

        /// <summary>
        /// The wording of a maintenance notice, with its times already in the user's time zone.
        /// </summary>
        public class ApiServerMaintenanceMessage
        {
            public string title;
            public string description;
        }
    }
}
