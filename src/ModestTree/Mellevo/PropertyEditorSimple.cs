using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    // A convenience class for property editors that just display one colored box on the screen
    // Useful for debugging at least
    public abstract class PropertyEditorSimple : PropertyEditor
    {
        PropertyCommonSettings _commonSettings;

        [Inject]
        public void Construct(PropertyCommonSettings commonSettings)
        {
            _commonSettings = commonSettings;
        }

        /// <summary>
        /// Each row paints its background for the highlight flag and returns the flag flipped,
        /// which is what gives neighbouring rows alternating colours.
        /// </summary>
        public sealed override bool AlternateHighlight(bool highlight)
        {
            SetBackgroundColor(_commonSettings.GetRowColor(highlight));
            return !highlight;
        }

        public abstract void SetBackgroundColor(Color color);
    }
}
