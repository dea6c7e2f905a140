/*
 * Keeps a set of selected objects and announces changes on a stream that carries the live set
 * itself. Each public entry point first runs its argument through the swapper chain, so different
 * objects that a swapper maps to the same result count as one selection. Adding and removing
 * publish only when the set really changed, while RefreshSelection publishes unconditionally.
 * PerformSelectionLogic turns mouse clicks and the Ctrl key state into these calls.
 */
using System;
using System.Collections.Generic;
using UniRx;
using System.Linq;
using Zenject;

namespace ModestTree.Util
{
    // Use SelectionManager for any selection system including
    // both 3d in-editor scene geometry selection as well as
    // UI element selection
    public class SelectionManager
    {
        /// <summary>
        /// Applied in list order by SwapSelectable. The injected list is stored rather than copied,
        /// so AddSelectionSwapper also grows the list the caller passed in.
        /// </summary>
        readonly List<ISelectionSwapper> _swappers;

        /// <summary>
        /// Emits the _selected set itself, not a snapshot, so a subscriber that keeps the reference
        /// sees later changes.
        /// </summary>
        readonly Subject<IReadOnlyCollection<object>> _selectionChangeStream =
            new Subject<IReadOnlyCollection<object>>();

        readonly HashSet<object> _selected = new HashSet<object>();

        [Inject]
        public SelectionManager(List<ISelectionSwapper> swappers)
        {
            _swappers = swappers;
        }

        public IReadOnlyCollection<object> Selected
        {
            get { return _selected; }
        }

        public IObservableRx<IReadOnlyCollection<object>> SelectionChangeStream
        {
            get { return _selectionChangeStream; }
        }

        /// <summary>
        /// Each published set is mapped to whether this object, swapped again on every emission, is
        /// in it. The stream therefore fires on any selection change, not just changes to this
        /// object: selecting A and then B gives a stream for A the values true, true. With
        /// startWithCurrent, the current state is read once at call time and emitted first.
        /// </summary>
        public IObservableRx<bool> GetChangeStreamForSelectable(object selectable, bool startWithCurrent = false)
        {
            IObservableRx<bool> stream =
                _selectionChangeStream.Select(x => x.Contains(SwapSelectable(selectable)));

            if (startWithCurrent)
            {
                stream = stream.StartWith(IsSelected(selectable));
            }

            return stream;
        }

        public void AddSelectionSwapper(ISelectionSwapper swapper)
        {
            _swappers.Add(swapper);
        }

        public void ToggleSelected(object selectable)
        {
            selectable = SwapSelectable(selectable);
            SetSelectedInternal(selectable, !IsSelected(selectable));
        }

        /// <summary>
        /// HashSet Add and Remove report whether the set changed, so selecting an already selected
        /// object or deselecting an absent one publishes nothing.
        /// </summary>
        void SetSelectedInternal(object selectable, bool select)
        {
            var changed = false;
            if (select)
            {
                changed = _selected.Add(selectable);
            }
            else
            {
                changed = _selected.Remove(selectable);
            }

            if (changed)
            {
                _selectionChangeStream.OnNext(_selected);
            }
        }

        /// <summary>
        /// Each swapper receives the previous swapper's output; with no swappers the object comes
        /// back unchanged.
        /// </summary>
        object SwapSelectable(object selectable)
        {
            foreach (var swapper in _swappers)
            {
                selectable = swapper.SwapSelection(selectable);
            }
            return selectable;
        }

        public bool IsSoleSelection(object selectable)
        {
            selectable = SwapSelectable(selectable);
            return _selected.Count == 1 && _selected.Contains(selectable);
        }

        public bool IsSelected(object selectable)
        {
            selectable = SwapSelectable(selectable);
            return _selected.Contains(selectable);
        }

        public void Deselect(object selectable)
        {
            selectable = SwapSelectable(selectable);
            SetSelectedInternal(selectable, false);
        }

        public void SelectRange(IEnumerable<object> selectables)
        {
            foreach (var selectable in selectables)
            {
                Select(selectable);
            }
        }

        public void DeselectRange(IEnumerable<object> selectables)
        {
            foreach (var selectable in selectables)
            {
                Deselect(selectable);
            }
        }

        public void Select(object selectable)
        {
            // Null is rejected here before any swapper sees it.
            Assert.IsNotNull(selectable);
            selectable = SwapSelectable(selectable);
            SetSelectedInternal(selectable, true);
        }

        public void SelectOnly(object selectable)
        {
            selectable = SwapSelectable(selectable);

            // Returning early when the object is already the only selection stops DeselectAll and
            // Select from publishing an empty set and then the same one-item set.
            if (_selected.Count == 1 && _selected.Contains(selectable))
            {
                return;
            }

            DeselectAll();
            Select(selectable);
        }

        /// <summary>
        /// A left click without Ctrl replaces the selection with this object, and with Ctrl it
        /// toggles the object. A right click leaves an already selected object alone, adds it with
        /// Ctrl, and otherwise makes it the sole selection. Any other button throws.
        /// </summary>
        public void PerformSelectionLogic(object selectable, MouseButtons button)
        {
            selectable = SwapSelectable(selectable);

            var isLeftCtrlDown = UnityUtil.IsControlKeyDown;

            if (button == MouseButtons.Left)
            {
                if (!isLeftCtrlDown)
                {
                    // Clearing first means IsSelected below is false whenever Ctrl is up, so the
                    // else branch selects the object.
                    DeselectAll();
                }

                if (isLeftCtrlDown && IsSelected(selectable))
                {
                    Deselect(selectable);
                }
                else
                {
                    Select(selectable);
                }
            }
            else if (button == MouseButtons.Right)
            {
                if (IsSelected(selectable))
                {
                    // Do not change selection as this will interfere with
                    // context windows etc
                    return;
                }

                if (isLeftCtrlDown)
                {
                    Select(selectable);
                }
                else
                {
                    SelectOnly(selectable);
                }
            }
            else
            {
                throw Assert.CreateException();
            }
        }

        public void DeselectAll()
        {
            // Skipped when the set is already empty, so clearing nothing publishes no event.
            if (_selected.Any())
            {
                _selected.Clear();
                _selectionChangeStream.OnNext(_selected);
            }
        }

        public void DeselectAll<T>()
            where T : class
        {
            // Removes every selected object of type T or a derived type. Objects are tested as
            // stored, without swapping, and one event covers all the removals.
            if (_selected.RemoveWhere(x => x is T) > 0)
            {
                _selectionChangeStream.OnNext(_selected);
            }
        }

        public void RefreshSelection()
        {
            // Publishes the current set even when nothing changed, so subscribers can re-read it.
            _selectionChangeStream.OnNext(_selected);
        }
    }
}
