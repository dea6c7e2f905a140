/*
 * Casts a list row view's Registry to UiObjectRegistry, so a registry of any other type throws at
 * the cast.
 */
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Util
{
    public static class MgListRowViewObjectRegistryExtension
    {
        public static UiObjectRegistry ObjectRegistry(this IMgListRowView view)
        {
            return (UiObjectRegistry)view.Registry;
        }
    }
}
