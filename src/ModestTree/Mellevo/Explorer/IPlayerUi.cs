/*
 * Contract for the player's on-screen UI: reactive and plain flags report initialization, which
 * joysticks are shown and whether settings are open. It exposes the root transforms and canvas,
 * and it can be reinitialized for another lesson or told to close its popups.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public interface IPlayerUi
    {
        IReadOnlyReactiveProperty<bool> IsViewInitialized { get; }
        bool ShowLookJoystick { get; }
        bool ShowMoveJoystick { get; }
        bool ShowUpDownJoystick { get; }
        bool IsSettingsPanelVisible { get; }

        RectTransform Root { get; }
        MgCanvas RootCanvas { get; }
        RectTransform DisplayInfoContainer { get; }

        void Reinitialize(Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest);
        void ClosePopups();
    }
}
