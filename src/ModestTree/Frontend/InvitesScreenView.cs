/*
 * References for an invites screen split into hosted rooms and received invites. Each side has a
 * list, its panel, an empty-state text and a button meant for all of its entries.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Frontend
{
    public class InvitesScreenView : UiView
    {
        [UiTagRoot]
        public MgControl Root;
        public MgText NoHostedRoomsText;
        public MgList HostedRoomsList;
        public MgControl HostedRoomsPanel;
        public MgButton CloseAllRoomsButton;
        public MgText NoInvitesText;
        public MgList InvitedRoomsList;
        public MgControl InvitedRoomsPanel;
        public MgButton ClearAllInvitesButton;
    }
}
