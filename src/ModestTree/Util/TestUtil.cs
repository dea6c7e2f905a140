/*
 * Draws a vertical stack of immediate-mode GUI buttons and runs each button's action when it is
 * clicked; it must be called from an OnGUI pass.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ModestTree;

namespace ModestTree.Util
{
    public static class TestUtil
    {
        public class ButtonInfo
        {
            public bool IsDown;
            public string Text;
            public Action Action;

            /// <summary>
            /// Vertical distance to the next button; the default 65 leaves 15 pixels below a
            /// 50-pixel button.
            /// </summary>
            public float Offset = 65;
        }

        public static void DisplayButtons(List<ButtonInfo> buttons)
        {
            GUIStyle buttonNormalStyle = GUI.skin.GetStyle("Button");
            GUIStyle buttonDownStyle = GUI.skin.GetStyle("Label");

            var rectPos = new Vector2(100, 100);
            var rectSize = new Vector2(200, 50);

            float offset = 0;

            foreach (var info in buttons)
            {
                // A button marked down is drawn in label style, so it looks flat.
                GUIStyle style = info.IsDown ? buttonDownStyle : buttonNormalStyle;

                if (GUI.Button(new Rect(rectPos.x, rectPos.y + offset, rectSize.x, rectSize.y), info.Text, style))
                {
                    info.Action();
                }

                offset += info.Offset;
            }
        }
    }
}
