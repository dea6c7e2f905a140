/*
 * A single GoBack action whose behaviour each platform implementation defines.
 */
namespace ModestTree.Mellevo.Platform
{
    public interface IPlatformActions
    {
        void GoBack();
    }
}
