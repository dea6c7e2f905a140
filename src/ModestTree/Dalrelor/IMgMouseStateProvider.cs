namespace ModestTree.Dalrelor
{
    // Some modules require knowledge about which mouse buttons are currently down,
    // but do not necessarily need to know the exact event args
    // We introduce this interface to avoid creating a dependency on MgUiInputModule
    public interface IMgMouseStateProvider
    {
        /// <summary>
        /// Returns button state only, without needing a full set of event args.
        /// </summary>
        MgMouseState GetMouseState();
    }
}
