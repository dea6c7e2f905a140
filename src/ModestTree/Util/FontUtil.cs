/*
 * Loads fonts from Resources folders named after the font: for name "Foo", size 12 gives "Foo/Foo
 * (12)", style "Bold" gives "Foo/Foo-Bold", and the plain overload gives "Foo/Foo".
 */
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Util
{
    public static class FontUtil
    {
        public static Font LoadFont(string fontName, int fontSize)
        {
            return Resources.Load<Font>("{0}/{0} ({1})".Fmt(fontName, fontSize));
        }

        public static Font LoadFont(string fontName, string fontStyle)
        {
            return Resources.Load<Font>("{0}/{0}-{1}".Fmt(fontName, fontStyle));
        }

        public static Font LoadFont(string fontName)
        {
            return Resources.Load<Font>("{0}/{0}".Fmt(fontName));
        }
    }
}
