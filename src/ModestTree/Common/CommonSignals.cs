/*
 * Defines a signal class that carries the ScreenCaptureSettings of a screenshot request, set once
 * in its constructor and read-only outside it.
 */
using Zenject;

namespace ModestTree.Common
{
    public static class CommonSignals
    {
        public class CaptureScreenshot
        {
            public CaptureScreenshot(ScreenCaptureSettings settings)
            {
                Settings = settings;
            }

            public ScreenCaptureSettings Settings
            {
                get;
                private set;
            }
        }
    }
}
