/*
 * Holds shared editor styling, a tab icon and row and toggle highlight colors. Initialize fills
 * these by creating a UI view through the injected factory, which assigns each tagged property,
 * and until then they keep their default values.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class PropertyCommonSettings : IInitializable
    {
        readonly IUiFactory _commonSettingsFactory;

        public PropertyCommonSettings(
            IUiFactory commonSettingsFactory)
        {
            _commonSettingsFactory = commonSettingsFactory;
        }

        [UiTag("img_TabIcon")]
        public Sprite TabIcon
        {
            get; private set;
        }

        [UiTag("clr_RowHighlight1")]
        public Color RowHighlight1
        {
            get; private set;
        }

        [UiTag("clr_RowHighlight2")]
        public Color RowHighlight2
        {
            get; private set;
        }

        [UiTag("clr_ToggleHighlight")]
        public Color ToggleHighlight
        {
            get; private set;
        }

        public Color GetRowColor(Boolean highlight)
        {
            // Passing flags that alternate from row to row gives striped rows.
            return highlight ? RowHighlight1 : RowHighlight2;
        }

        public void Initialize()
        {
            _commonSettingsFactory.Create().PopulateView(this);
        }
    }
}
