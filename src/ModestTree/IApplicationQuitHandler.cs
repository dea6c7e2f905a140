/*
 * Declares one callback that implementers run when the application quits.
 */
namespace ModestTree
{
    public interface IApplicationQuitHandler
    {
        void ApplicationQuit();
    }
}
