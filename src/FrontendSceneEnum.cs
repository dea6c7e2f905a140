/*
 * A Unity component with no behaviour of its own, holding just a nested enum that names the
 * frontend screens.
 */
using UnityEngine;


public class FrontendSceneEnum : MonoBehaviour
{

    public enum FrontendScreen
    {
        /// <summary>
        /// As the first member this is value 0, so an unassigned FrontendScreen field reads as
        /// None.
        /// </summary>
        None,
        ServerSelect,
        ProxySettings,
        Login,
        AnonymousLogin,
        AnonymousFullLogin,
        AnonymousDownload,
        AnonymousLessons,
        AnonymousAvatarScreen,
        AccountRegister,
        PasswordReset,
        Projects,
        Invites,
        Settings,
        AvatarSettings,
        Leaf,
        TaskWorkcards,
    }

}
