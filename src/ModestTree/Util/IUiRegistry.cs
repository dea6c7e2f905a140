/*
 * Access to one built UI instance: its root object and layout, lookup of components or stored
 * values by id, and filling or clearing of view objects.
 */
using UnityEngine;

namespace ModestTree.Util
{
    public interface IUiRegistry
    {
        GameObject Root { get; }

        IUiObjectInfo RootInfo { get; }

        void PopulateView(object view);
        void ClearView(object view);

        T CreateView<T>()
            where T : new();

        T GetRoot<T>();

        T Get<T>(string id);
        T TryGet<T>(string id)
            where T : class;

        bool TryGet<T>(string id, out T value);
    }
}
