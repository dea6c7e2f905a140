/*
 * Builds a dock splitter from the WindowDockDecorations UI group under the given key, gives its
 * root a transparent image and returns that root as a graphic.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class DockSplitterFactory
    {
        readonly UiBuilder _uiBuilder;

        public DockSplitterFactory(UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
        }

        public MgGraphic Create(string uiKey)
        {
            var ui = _uiBuilder.BuildUi(new UiKeyPair("WindowDockDecorations", uiKey));
            var graphic = ui.Root.AddComponent<MgImage>();
            graphic.color = Color.clear; // We need to add something to receive input
            return ui.GetRoot<MgGraphic>();
        }
    }
}
