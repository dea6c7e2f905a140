/*
 * Contract for a GUI element with a read-only Guid id, an editable name and rect, and a Render
 * method marked TeakIgnore.
 */
using System;
using ModestTree.Teak.Engine;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public interface ITeakGuiElement
    {
        Guid Id { get; }
        string Name { get; set; }
        Rect Rect { get; set; }

        [TeakIgnore]
        void Render();
    }
}
