/*
 * Spawns and despawns row views, with pooling that can be switched on or off, and reports the
 * width and height of a row view for layout.
 */
using UniRx;
using UnityEngine;
using UnityEngine.UI;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    public interface IMgTreeListRowViewFactory
    {
        void SetPoolEnabled(bool value);

        IMgTreeListRowView SpawnRowView();
        void DespawnRowView(IMgTreeListRowView view);

        float GetRowViewWidth();
        float GetRowViewHeight();
    }
}
