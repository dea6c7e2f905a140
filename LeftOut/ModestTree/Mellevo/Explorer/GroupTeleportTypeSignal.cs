using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    //This controls the aspects of the teleport behavior.  Currently the choices are: SingleSessionOnly, AcrossMultipleSessions, and RepeatTeleport.
    public class GroupTeleportTypeSignal : Signal<GroupTeleportTypeSignal, GroupTeleportClientHandler.TeleportPatterns>
    {
        /// <summary>
        /// Carries the teleport pattern from the client handler's enumeration.
        /// </summary>
        [Inject]
        public GroupTeleportTypeSignal()
        {
        }
    }
}
