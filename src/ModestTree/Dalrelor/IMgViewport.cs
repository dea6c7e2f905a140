/*
 * A control that hosts a camera view and exposes its integer size both as a value and as an
 * observable stream.
 */
using ModestTree.Util;
using Assert = ModestTree.Assert;
using Comparison = System.Comparison<ModestTree.Dalrelor.IMgTreeListRowModel>;

using System;

using ModestTree;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public interface IMgViewport : IMgControl
    {
        Camera ViewportCamera { get; set; }
        IntVector2 ViewportSize { get; }
        IObservableRx<IntVector2> ViewportSizeStream { get; }
    }
}
