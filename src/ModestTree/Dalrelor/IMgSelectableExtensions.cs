/*
 * Extension methods that read and change an IMgSelectable's selection settings: whether mouse-down
 * is ignored, and which Graphics it targets. Each method forwards straight to the object's Impl.
 * The plural setter and both adders pass their argument on to Impl's own methods, so how
 * replacement, duplicates or null sequences are treated is decided there.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor.Internal;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public static class IMgSelectableExtensions
    {
        public static bool GetIgnoreMouseDown(this IMgSelectable source)
        {
            return source.Impl.IgnoreMouseDown;
        }

        public static void SetIgnoreMouseDown(this IMgSelectable source, bool value)
        {
            source.Impl.IgnoreMouseDown = value;
        }

        public static Graphic GetTargetGraphic(this IMgSelectable source)
        {
            return source.Impl.TargetGraphic;
        }

        public static void SetTargetGraphic(this IMgSelectable source, Graphic value)
        {
            source.Impl.TargetGraphic = value;
        }

        public static IEnumerable<Graphic> GetTargetGraphics(this IMgSelectable source)
        {
            return source.Impl.TargetGraphics;
        }

        public static void SetTargetGraphics(this IMgSelectable source, IEnumerable<Graphic> value)
        {
            source.Impl.SetTargetGraphics(value);
        }

        public static void AddTargetGraphic(this IMgSelectable source, Graphic value)
        {
            source.Impl.AddTargetGraphic(value);
        }

        public static void AddTargetGraphics(this IMgSelectable source, IEnumerable<Graphic> value)
        {
            source.Impl.AddTargetGraphics(value);
        }
    }
}
