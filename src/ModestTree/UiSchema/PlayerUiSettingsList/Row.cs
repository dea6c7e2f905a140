/*
 * Identifier, key, label and RowSelect names for the settings list Row element.
 */
namespace ModestTree.UiSchema.PlayerUiSettingsList
{
    public static class Row
    {
        public const string  GlobalId =  "Row";
        public const string  UiKey =  "PlayerUiSettingsList@Row";
        public const string  txt_label =  "txt_label";
        public const string  RowSelect =  "RowSelect";

    }
}
