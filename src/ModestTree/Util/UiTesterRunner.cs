/*
 * On initialization, builds the UI named by Settings.UiKey under Settings.Canvas and logs the ids
 * of the objects created, joined with commas.
 */
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Util
{
    public class UiTesterRunner : IInitializable
    {
        readonly UiBuilder _uiBuilder;
        readonly Settings _settings;

        [Inject]
        public UiTesterRunner(
            Settings settings,
            UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
            _settings = settings;
        }

        public void Initialize()
        {
            // Canvas must be assigned in the settings, since its transform is read before
            // building.
            var registry = _uiBuilder.BuildUi(_settings.Canvas.transform, _settings.UiKey);

            Log.Info("Created UI with global ids: {0}", registry.Ids.Join(", "));
        }

        /// <summary>
        /// Serializable so Unity can show it inside the installer's inspector field.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            public Canvas Canvas;
            public string UiKey;
        }
    }
}
