/*
 * Identifier, key and the List child name for the settings list panel, as constants.
 */
using System.Collections.Generic;

namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class ListPanel
    {
        public const string  GlobalId =  "ListPanel";
        public const string  UiKey =  "PlayerUiSettingsList@ListPanel";
        public const string  List =  "List";

    }
}
