/*
 * Maps the library's own canvas update stages onto the uGUI CanvasUpdate enum, so code that works
 * in terms of the library's stages can drive uGUI canvas rebuilds.
 */
using System;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public static class MgCanvasUpdateExtensions
    {
        /// <summary>
        /// The Layout pass and all four directional layout passes map to the single Layout stage,
        /// so this mapping cannot be reversed.
        /// </summary>
        public static CanvasUpdate ToUgui(this MgCanvasUpdate value)
        {
            switch (value)
            {
                // Each stage that is not a layout pass maps to the uGUI stage of the same name.
                case MgCanvasUpdate.Prelayout:
                    return CanvasUpdate.Prelayout;
                case MgCanvasUpdate.Layout:
                    return CanvasUpdate.Layout;
                case MgCanvasUpdate.LayoutLeftRightHorizontal:
                    return CanvasUpdate.Layout;
                case MgCanvasUpdate.LayoutRightLeftHorizontal:
                    return CanvasUpdate.Layout;
                case MgCanvasUpdate.LayoutTopDownVertical:
                    return CanvasUpdate.Layout;
                case MgCanvasUpdate.LayoutBottomUpVertical:
                    return CanvasUpdate.Layout;
                case MgCanvasUpdate.PostLayout:
                    return CanvasUpdate.PostLayout;
                case MgCanvasUpdate.PreRender:
                    return CanvasUpdate.PreRender;
                case MgCanvasUpdate.LatePreRender:
                    return CanvasUpdate.LatePreRender;
            }

            // Only a value with no case above gets here, such as an integer cast to
            // MgCanvasUpdate. The message names both enum types and the value that failed.
            throw new ArgumentOutOfRangeException(string.Format(
                "Cannot convert {0}.{1} to {2}", typeof(MgCanvasUpdate).Name, value, typeof(CanvasUpdate).Name));
        }
    }
}
