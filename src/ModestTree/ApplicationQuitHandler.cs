using UnityEngine;

namespace ModestTree
{
    /// <summary>
    /// Quits the application: the last step of a quit, once everything has been torn down.
    /// </summary>
    public class ApplicationQuitHandler : IApplicationQuitHandler
    {
        public void ApplicationQuit()
        {
            Application.Quit();
        }
    }
}
