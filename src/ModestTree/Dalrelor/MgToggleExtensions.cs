/*
 * Converts between bool and MgToggleStates: true maps to Checked and false to Unchecked, and any
 * state other than Checked reads back as false.
 */
namespace ModestTree.Dalrelor
{
    public static class MgToggleExtensions
    {
        public static MgToggleStates ToMgui(this bool source)
        {
            return source ? MgToggleStates.Checked : MgToggleStates.Unchecked;
        }

        public static bool ToUgui(this MgToggleStates source)
        {
            return source == MgToggleStates.Checked;
        }
    }
}
