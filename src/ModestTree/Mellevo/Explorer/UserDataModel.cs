/*
 * Holds the user's avatar choices and unread invite count as UniRx reactive properties, so UI can
 * subscribe and refresh when a value changes. UpdateProfile and UpdateInvites push new values into
 * them, and every colour starts as white.
 */
using System.Collections.Generic;
using static ModestTree.Common.PortalHelper;
using ModestTree.Xapi.Http;
using UnityEngine;
using System.Linq;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class UserDataModel
    {
        public readonly ReactiveProperty<int> UnreadInviteCount = new ReactiveProperty<int>();
        public readonly ReactiveProperty<UserProfile.AvatarNames> SelectedModel = new ReactiveProperty<UserProfile.AvatarNames>();
        public readonly ReactiveProperty<Color> DroidEyesHumanAccessory = new ReactiveProperty<Color>(Color.white);
        public readonly ReactiveProperty<Color> DroidBodyHumanShirt = new ReactiveProperty<Color>(Color.white);
        public readonly ReactiveProperty<Color> DroidAccentHumanSuit = new ReactiveProperty<Color>(Color.white);
        public readonly ReactiveProperty<Color> HumanHair = new ReactiveProperty<Color>(Color.white);
        public readonly ReactiveProperty<Color> HumanSkin = new ReactiveProperty<Color>(Color.white);

        List<Notification> _readInviteIds = new List<Notification>();

        public void UpdateProfile(UserProfile userProfile)
        {
            // A null profile resets every colour to white and the avatar to the enum's default
            // value, so subscribers don't keep showing the previous user's look.
            if (userProfile == null)
            {
                DroidEyesHumanAccessory.Value = Color.white;
                DroidBodyHumanShirt.Value = Color.white;
                DroidAccentHumanSuit.Value = Color.white;
                HumanHair.Value = Color.white;
                HumanSkin.Value = Color.white;
                SelectedModel.Value = default (UserProfile.AvatarNames);
                return;
            }

            var colors = userProfile.GetAvatarColors();
            DroidEyesHumanAccessory.Value = colors.DroidEyesHumanAccessory;
            DroidBodyHumanShirt.Value = colors.DroidBodyHumanShirt;
            DroidAccentHumanSuit.Value = colors.DroidAccentHumanSuit;
            HumanHair.Value = colors.HumanHair;
            HumanSkin.Value = colors.HumanSkin;
            SelectedModel.Value = userProfile.GetAvatarName();
        }

        public void UpdateInvites(List<Notification> invites)
        {
            // A null list sets the count to 0 but leaves _readInviteIds as it was.
            var count = 0;
            if (invites != null)
            {
                // this is just a copy to store what the invites were when they were last read
                _readInviteIds = invites.ToList();
                // For example, three invites with one marked read give a count of 2.
                count = _readInviteIds.Where(notif => !notif.read).Count();
            }
            UnreadInviteCount.Value = count;
        }
    }
}
