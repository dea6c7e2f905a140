using UnityEngine;
using UniRx;

using UnityEngine.EventSystems;

using UnityEngine.UI;


using ModestTree;

namespace ModestTree.Dalrelor
{
    public interface IMgTabPage
    {
        /// <summary>
        /// Each page pairs a toggle (its tab button) with a text label, and SelectedColor and
        /// UnselectedColor are the two colors that reflect its state.
        /// </summary>
        string Title { get; set; }

        Color SelectedColor { get; }
        Color UnselectedColor { get; }

        IMgToggle Toggle { get; }
        IMgText Text { get; }

        // Any additional data you want to associate with this page
        string Tag { get; }

        /// <summary>
        /// Hide and Show switch the page content as the current tab changes.
        /// </summary>
        void Hide();
        void Show();
    }
}
