/*
 * Builds WindowMenuItem trees from option strings, opens them through the shared WindowMenu, and
 * yields once per step while that menu stays open. ShowSplit nests options by their path segments
 * and runs the matching Action on selection. Show lists options flat and yields the chosen index
 * after the menu closes. Both expect options and the per-item lists to line up index for index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class ContextMenuHandler
    {
        /// <summary>
        /// The menu both methods display and then poll through IsOpen until it closes.
        /// </summary>
        readonly WindowMenu _menuHandler;

        public ContextMenuHandler(
            WindowMenu menuHandler)
        {
            _menuHandler = menuHandler;
        }

        // This is supposed to be shown like:
        // Contractor/ABC/Options    /My Option 1
        // Contractor/ABC/Options    /My Option 2
        // For example
        // Parent/Child/Item1
        // Parent/Child/Item2
        // Parent/Child1/Item3
        // Parent/Child2/Item4
        // Parent/Child2/Item1
        public IEnumerator ShowSplit(
            Vector2 canvasPosition, List<string> options, List<Action> actions,
            List<bool> isEnabled = null)
        {
            Assert.That(isEnabled == null
                || isEnabled.Count == options.Count);
            Assert.That(actions != null && actions.Count == options.Count);

            // Root with empty text whose Children become the entries; nodes are shared by prefix,
            // so Parent/Child/Item1 and Parent/Child/Item2 give one Parent, one Child and two
            // leaves.
            WindowMenuItem parent = new WindowMenuItem()
            {
                Text = "",
                IsEnabled = true
            };

            for (int i = 0; i < options.Count; i++)
            {
                var option = options[i];

                var curItem = parent;
                WindowMenuItem foundItem = null;

                // Walks down one level per segment, reusing a child whose Text matches exactly and
                // adding one otherwise; after the loop foundItem is this option's leaf.
                foreach (string curOption in PathUtil.SplitPath(option))
                {
                    foundItem = curItem.Children.FirstOrDefault(
                        cur => cur.Text == curOption);

                    if (foundItem == null)
                    {
                        foundItem = new WindowMenuItem()
                        {
                            Text = curOption,
                            IsEnabled = true,
                        };
                        curItem.Children.Add(foundItem);
                    }

                    curItem = foundItem;
                }

                if (isEnabled != null)
                {
                    foundItem.IsEnabled = isEnabled[i];
                }

                // The callback receives i back as index, so actions[index] is the Action at this
                // option's position; foundItem is declared inside the loop, so each lambda sees
                // its own leaf.
                foundItem.SetCallback(
                    index =>
                    {
                        Assert.That(foundItem.IsEnabled);
                        actions[index]();
                    },
                    i);
            }

            _menuHandler.ShowMenu(parent, canvasPosition);

            // Yields null each step until the menu closes; any chosen action has already run from
            // its callback.
            while (_menuHandler.IsOpen)
            {
                yield return null;
            }
        }

        public IEnumerator<int?> Show(
            Vector2 canvasPosition, List<string> options, List<bool> isEnabled = null)
        {
            Assert.That(isEnabled == null
                || isEnabled.Count == options.Count);

            WindowMenuItem parent = new WindowMenuItem()
            {
                Text = "",
                IsEnabled = true
            };

            // Shared by every item callback; stays null when the menu closes without a pick, and a
            // later callback overwrites an earlier one.
            int? selectedIndex = null;

            for (int i = 0; i < options.Count; i++)
            {
                var option = options[i];

                var item = new WindowMenuItem()
                {
                    Text = option
                };

                if (isEnabled != null)
                {
                    item.IsEnabled = isEnabled[i];
                }
                else
                {
                    item.IsEnabled = true;
                }

                item.SetCallback(
                    index =>
                    {
                        Assert.That(item.IsEnabled);
                        selectedIndex = index;
                    },
                    i);

                parent.Children.Add(item);
            }

            _menuHandler.ShowMenu(parent, canvasPosition);

            while (_menuHandler.IsOpen)
            {
                yield return null;
            }

            // Every earlier yield is also null, so callers must read this last value, produced
            // after the menu closes, to tell a selection from none.
            yield return selectedIndex;
        }
    }
}
