#if MODEST_EXPLORER
using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public interface IStateActionData
    {
        string DisplayText { get; }
        Guid ActionKey { get; }
    }
}
#endif
