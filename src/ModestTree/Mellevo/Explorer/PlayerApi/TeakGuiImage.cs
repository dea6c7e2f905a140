using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element that draws an image (not a button).  Useful to create simple Graphical User Interfaces.
    /// </summary>
    public class TeakGuiImage : ITeakGuiElement
    {
        public TeakGuiImage()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public Texture Image { get; set; }

        [TeakIgnore]
        public void Render()
        {
            if (Image != null)
            {
                GUI.DrawTexture(Rect, Image);
            }
            else
            {
                // With no image, an empty box marks the area.
                GUI.Box(Rect, GUIContent.none);
            }
        }
    }
}
