/*
 * Lists player load types, standalone or multiplayer and VR or not, and a loader contract for
 * frontend and player scenes.
 */
using System;

namespace ModestTree.Mellevo.Explorer
{
    public enum SceneLoadTypes
    {
        StandaloneNonVr,
        StandaloneVr,
        MultiplayerNonVr,
        MultiplayerVr,
    }

    public interface ISceneLoader
    {
        void LoadFrontend(bool resetUser = false, bool resetProject = false, Action completeCallback = null);
        void LoadPlayer(SceneLoadTypes loadType, Guid lessonAssetKey, Action completeCallback = null);
    }
}
