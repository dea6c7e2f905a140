/*
 * Backs a popup that lists user names for selection: InitializeApearance builds the view and wraps
 * a FrontendPopupList around the input-field and select-all tags, SetUsers replaces the list
 * contents, and GetSelectedUsers reads back the chosen names. Both later calls go through _view,
 * so InitializeApearance must have run first.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using UniRx;

namespace ModestTree.Frontend
{
    public class EntryPointHostRoomPopup : Mellevo.LaunchPopupBase
    {
        public class Factory : PlaceholderFactory<EntryPointHostRoomPopup> {}

        class View
        {
            public Mellevo.FrontendPopupList<string> UserList { get; set; }

            [UiTag("InviteUsersInputField")]
            public MgInputField InviteUsersInputField
            {
                get; private set;
            }

            [UiTag("SelectAllToggle")]
            public MgToggle SelectAllToggle
            {
                get; private set;
            }
        }

        View _view;

        protected override void InitializeApearance()
        {
            base.InitializeApearance();

            _view = ca.CreateView<View>();
            _view.UserList = new Mellevo.FrontendPopupList<string>(
                ca, "InviteUsersInputField", "SelectAllToggle");
        }

        public List<string> GetSelectedUsers()
        {
            return _view.UserList.GetSelectedItems();
        }

        public void SetUsers(List<string> userList)
        {
            // Clearing first makes each call replace the list rather than append to it.
            _view.UserList.Clear();

            foreach (string userName in userList)
            {
                // Each name is passed as all three arguments, so a list of two names yields
                // exactly two entries.
                _view.UserList.Add(userName, userName, userName);
            }
        }
    }
}
