/*
 * Holds the string names for a player row in the settings list: default and checked sets of text,
 * icon and state entries, a Disabled entry, a label, and mute-all, mute, kick and presenter
 * controls with their icons and label texts. Values equal identifiers, and because they are const
 * they are copied at compile time into the code that uses them.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class PlayerRow
    {
        public const string  GlobalId =  "PlayerRow";
        public const string  UiKey =  "PlayerUiSettingsList@PlayerRow";
        /// <summary>
        /// The Default and Checked groups mirror each other one for one: Text, Icon, Normal,
        /// Highlighted, Clicked.
        /// </summary>
        public const string  DefaultText =  "DefaultText";
        public const string  DefaultIcon =  "DefaultIcon";
        public const string  DefaultNormal =  "DefaultNormal";
        public const string  DefaultHighlighted =  "DefaultHighlighted";
        public const string  DefaultClicked =  "DefaultClicked";
        public const string  CheckedText =  "CheckedText";
        public const string  CheckedIcon =  "CheckedIcon";
        public const string  CheckedNormal =  "CheckedNormal";
        public const string  CheckedHighlighted =  "CheckedHighlighted";
        public const string  CheckedClicked =  "CheckedClicked";
        public const string  Disabled =  "Disabled";
        public const string  txt_label =  "txt_label";
        /// <summary>
        /// Mute-related names come in pairs such as MutedAllIcon and UnmutedAllIcon. The label
        /// texts for muteAll, mute and kick start lowercase, while ChangePresenterLabelText does
        /// not.
        /// </summary>
        public const string  MuteAll =  "MuteAll";
        public const string  MutedAllIcon =  "MutedAllIcon";
        public const string  UnmutedAllIcon =  "UnmutedAllIcon";
        public const string  muteAllLabelText =  "muteAllLabelText";
        public const string  Mute =  "Mute";
        public const string  MutedIcon =  "MutedIcon";
        public const string  UnmutedIcon =  "UnmutedIcon";
        public const string  muteLabelText =  "muteLabelText";
        public const string  Kick =  "Kick";
        public const string  kickLabelText =  "kickLabelText";
        public const string  KickIcon =  "KickIcon";
        public const string  UnmutedImage =  "UnmutedImage";
        public const string  SelfMutedImage =  "SelfMutedImage";
        public const string  ChangePresenter =  "ChangePresenter";
        public const string  ChangePresenterLabelText =  "ChangePresenterLabelText";
        public const string  PresenterIcon =  "PresenterIcon";
        public const string  RowSelect =  "RowSelect";

    }
}
