/*
 * Arguments offering a single Use call with no parameters or result.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgUsableArgs
    {
        void Use();
    }
}
