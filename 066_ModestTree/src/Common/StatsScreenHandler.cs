using System.Collections.Generic;
using UniRx;

namespace ModestTree.Common
{
    /// <summary>
    /// Holds the lines of the stats screen by id; parts of the program fill in their own lines when
    /// the screen becomes visible. Nothing draws the screen, so it stays hidden.
    /// </summary>
    public class StatsScreenHandler
    {
        private readonly ReactiveProperty<bool> _isVisible = new ReactiveProperty<bool>(false);
        private readonly Dictionary<string, string> _items = new Dictionary<string, string>();

        public IObservableRx<bool> IsVisibleStream => _isVisible;

        /// <summary>
        /// Adds the line with this id, or replaces the text of the line already shown under it.
        /// </summary>
        public void ShowStatsItem(string id, string text, bool highlighted)
        {
            _items[id] = text;
        }
    }
}
