/*
 * A single-player launch popup that only adds a registry field and a Zenject factory on top of
 * LaunchPopupBase.
 */
using Galmelia.Gui;
using UniRx;
using UnityEngine;
using Galmelia.ModestGui;
using Galmelia.UiImporter;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Frontend
{
    public class EntryPointSingleplayerPopup : ModestTree.Mellevo.LaunchPopupBase
    {
        private UiObjectRegistry _uiRegistry;

        public class Factory : PlaceholderFactory<EntryPointSingleplayerPopup>
        {
        }
    }
}
