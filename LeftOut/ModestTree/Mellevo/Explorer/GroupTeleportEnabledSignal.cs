using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    //This is the first of two that control teleporting.  This turns the ability to teleport off or on.  Use the GroupTeleportTypeSignal to switch those modes.
    public class GroupTeleportEnabledSignal : Signal<GroupTeleportEnabledSignal, bool>
    {
        /// <summary>
        /// True allows group teleport, false disables it.
        /// </summary>
        [Inject]
        public GroupTeleportEnabledSignal()
        {
        }
    }
}
