/*
 * GoBack runs JavaScript in the hosting web page that asks it to navigate to its project path.
 */
using UnityEngine;

namespace ModestTree.Mellevo.Platform
{
    public class WebPlatformActions : IPlatformActions
    {
        public void GoBack()
        {
            Application.ExternalEval("NavigateToUrl('/project')");
        }
    }
}
