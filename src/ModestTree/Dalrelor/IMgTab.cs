/*
 * A tab control that adds pages with toggle buttons in a toggle group, tracks the current page and
 * signals page changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public interface IMgTab : IMgControlBase, IMgElement
    {
        IMgControl ContentPanel { get; }
        RectTransform ToggleButtonsRoot { get; }

        IMgToggleGroup ToggleGroup { get; }

        IMgTabPage CurrentTab { get; }
        IReadOnlyList<IMgTabPage> Tabs { get; }

        /// <summary>
        /// The stream carries only Unit, so observers read CurrentTab to learn which page is now
        /// current.
        /// </summary>
        UniRx.IObservableRx<UniRx.Unit> TabChangeStream { get; }

        MgTabPageToggleLayout TabToggleLayout { get; set; }

        IMgTabPage AddTab(string title, GameObject tabPage);

        void SetCurrent(IMgTabPage tab);

        /// <summary>
        /// This overload selects by string instead of by page object; each page carries a string
        /// Tag.
        /// </summary>
        void SetCurrent(string tag);
    }
}
