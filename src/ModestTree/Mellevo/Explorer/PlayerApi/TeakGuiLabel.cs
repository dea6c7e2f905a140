using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element that draws a <see cref="UnityEngine.GUIContent">GUIContent</see>. Useful to create simple Graphical User Interfaces.
    /// </summary>
    public class TeakGuiLabel : ITeakGuiElement
    {
        public TeakGuiLabel()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public string Text { get; set; }

        public GUIContent Content { get; set; }

        [TeakIgnore]
        public void Render()
        {
            // Content wins over Text.
            if (Content != null)
            {
                GUI.Label(Rect, Content);
            }
            else
            {
                GUI.Label(Rect, Text);
            }
        }
    }
}
