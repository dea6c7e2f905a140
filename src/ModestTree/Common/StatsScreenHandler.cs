using System;
using System.Collections.Generic;
using UniRx;

namespace ModestTree.Common
{
    /// <summary>
    /// Keeps the lines of the stats screen by id; a line shown again under the same id replaces
    /// the old one. Parts refresh their lines when IsVisibleStream tells that the screen opened.
    /// </summary>
    public class StatsScreenHandler : IDisposable
    {
        readonly ReactiveProperty<bool> _isVisible = new ReactiveProperty<bool>(false);
        readonly Dictionary<string, StatsItem> _items = new Dictionary<string, StatsItem>();

        public IReadOnlyReactiveProperty<bool> IsVisibleStream
        {
            get { return _isVisible; }
        }

        public void ShowStatsItem(string id, string text, bool isWarning)
        {
            _items[id] = new StatsItem(text, isWarning);
        }

        public void Dispose()
        {
            _isVisible.Dispose();
        }

        class StatsItem
        {
            public StatsItem(string text, bool isWarning)
            {
                Text = text;
                IsWarning = isWarning;
            }

            public string Text { get; }
            public bool IsWarning { get; }
        }
    }
}
