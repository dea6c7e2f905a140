/*
 * Exposes a view together with its root GameObject.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public interface IUiPrefabRegistry<TView>
        where TView : UiView
    {
        GameObject Root { get; }
        TView View { get; }
    }
}
