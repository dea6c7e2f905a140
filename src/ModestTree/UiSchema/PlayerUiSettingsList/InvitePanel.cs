/*
 * Identifier, key, and the search and list child names for the settings invite panel.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class InvitePanel
    {
        public const string  GlobalId =  "InvitePanel";
        public const string  UiKey =  "PlayerUiSettingsList@InvitePanel";
        public const string  SearchInvites =  "SearchInvites";
        public const string  InviteList =  "InviteList";

    }
}
