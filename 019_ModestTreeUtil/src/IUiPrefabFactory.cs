using UnityEngine;

namespace ModestTree.Util
{
    public interface IUiPrefabFactory
    {
        /// <summary>
        /// parent null places the instance at the scene root.
        /// </summary>
        TView Create<TView>(Transform parent = null)
            where TView : UiView;

        void Despawn<TView>(TView view)
            where TView : UiView;
    }
}
