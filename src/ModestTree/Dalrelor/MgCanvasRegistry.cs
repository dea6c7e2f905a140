/*
 * Holds every constructed MgCanvas in one list and keeps it sorted. Inactive canvases come first,
 * then active ones by descending sorting order. Add sorts on insert; callers must call
 * UpdateSortingOrder after a sorting order or active state changes.
 */
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    public class MgCanvasRegistry
    {
        readonly List<MgCanvas> _canvases = new List<MgCanvas>();

        public IReadOnlyList<MgCanvas> Canvases
        {
            get { return _canvases; }
        }

        public void Add(MgCanvas canvas)
        {
            // Registering the same canvas twice fails this assertion.
            Assert.That(!_canvases.Contains(canvas));

            _canvases.Add(canvas);

            _canvases.Sort(CompareCanvases);
        }

        public void UpdateSortingOrder()
        {
            _canvases.Sort(CompareCanvases);
        }

        int CompareCanvases(MgCanvas left, MgCanvas right)
        {
            // Active canvases are ordered by descending sorting order, after inactive ones
            if (left.IsActive && right.IsActive)
            {
                // Comparing right to left gives descending order: left 5 and right 2 give a
                // negative result, so left comes first.
                return right.Canvas.sortingOrder.CompareTo(left.Canvas.sortingOrder);
            }

            if (left.IsActive)
            {
                return 1;
            }

            if (right.IsActive)
            {
                return -1;
            }

            // List.Sort is not stable, so two inactive canvases may swap places on any re-sort.
            return 0;
        }

        public void Remove(MgCanvas canvas)
        {
            _canvases.RemoveWithConfirm(canvas);
        }
    }
}
