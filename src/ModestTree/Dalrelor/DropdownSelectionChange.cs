/*
 * Plain value that describes one dropdown selection change in four public fields.
 */
namespace ModestTree.Dalrelor
{
    public struct DropdownSelectionChange
    {
        public bool HasSelection;
        public int Index;
        public MgOptionData OptionData;
        public bool UserModified;
    }
}
