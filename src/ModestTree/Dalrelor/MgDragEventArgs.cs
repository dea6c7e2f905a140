/*
 * Drag argument class that adds a drag source and target, and passes drag data through to the
 * underlying pointer event data.
 */
using ModestTree.Dalrelor.Internal;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgDragEventArgs : MgPointerEventArgs
    {
        public IMgControlBase DragSource { get; set; }
        public IMgElementBase DragTarget { get; set; }
        /// <summary>
        /// Each access casts RawEventData to IPointerEventData, so raw data of another type makes
        /// it throw.
        /// </summary>
        public object DragData
        {
            get => ((IPointerEventData)RawEventData).dragData;
            set => ((IPointerEventData)RawEventData).dragData = value;
        }
    }
}
