/*
 * A spawned row view: its root control, a UI registry, a label, and a back-reference to the row
 * model it shows.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public interface IMgTreeListRowView
    {
        IMgControl Root { get; }
        IUiRegistry Registry { get; }
        IMgTreeListRowModel Model { get; }
        IMgText Label { get; }
    }
}
