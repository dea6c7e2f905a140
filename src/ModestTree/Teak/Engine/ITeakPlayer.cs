/*
 * Declares a disposable player that loads a Teak program asynchronously, steps it, starts root
 * forks, exposes its scene, camera and window, and saves or restores its state through a
 * TeakState.
 */
namespace ModestTree.Teak.Engine
{
    using System.Threading.Tasks;
    using ModestTree;
    using ModestTree.Util;
    using UnityEngine;
    using System;

    public interface ITeakPlayer : IDisposable
    {
        ITeakPlayerEvents PlayerEvents { get; }
        TeakThreadManager TeakThreadManager { get; }
        bool IsExecutionReady { get; }
        bool IsExecutionRunning { get; }
        bool IsExecutionSteppedOnUpdate { get; set; }
        bool IsFocused { get; set; }

        Task LoadTeakProgram();
        void StepTeakProgram();
        TeakFork StartRootFork(TeakDelegate target, params object[] parameters);
        RectTransform GetPlayerWindow();
        ITeakPlayerObject FindPlayerObject(Pid sceneId);
        ITeakPlayerObject GetPlayerScene();
        ITeakPlayerObject GetPlayerCamera();
        /// <summary>
        /// The flag chooses whether layers counted as invisible are included in the returned mask.
        /// </summary>
        LayerMask GetViewportLayers(bool includeInvisible);

        TeakState CreateState();
        void SaveToState(TeakState state);
        void RestoreFromState(TeakState state);
    }
}
