/*
 * Declares how UI views are created, spawned and despawned under an optional parent transform.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public interface IUiPrefabFactory
    {
        TView Create<TView>(Transform parent = null)
            where TView : UiView;

        /// <summary>
        /// Default spawning just creates a new instance, with no pooling.
        /// </summary>
        TView Spawn<TView>(Transform parent = null)
            where TView : UiView
        {
            return Create<TView>(parent);
        }

        void Despawn<TView>(TView view)
            where TView : UiView;
    }
}
