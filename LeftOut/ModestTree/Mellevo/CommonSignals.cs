/*
 * Defines a Zenject signal whose single parameter is a ScreenCaptureSettings value.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public static class CommonSignals
    {
        public class CaptureScreenshot : Signal<CaptureScreenshot, ScreenCaptureSettings>
        {
        }
    }
}
