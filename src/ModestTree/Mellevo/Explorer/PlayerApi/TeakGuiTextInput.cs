using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element that is a <see cref="UnityEngine.TextInput">text input</see>, making it possible to edit text. In multi line mode, it's possible to input multiple lines of text, and has a scroll bar to navigate through the lines. Useful to create simple Graphical User Interfaces.
    /// </summary>
    public class TeakGuiTextInput : ITeakGuiElement
    {
        public TeakGuiTextInput()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public string Text { get; set; }

        public bool IsMultiLine { get; set; }

        [TeakIgnore]
        public void Render()
        {
            // Every text input uses this same name, and TeakGui watches for it to stop hotkeys and
            // camera movement while typing.
            GUI.SetNextControlName("InputField");
            if (IsMultiLine)
            {
                Text = GUI.TextArea(Rect, Text);
            }
            else
            {
                Text = GUI.TextField(Rect, Text);
            }
        }
    }
}
