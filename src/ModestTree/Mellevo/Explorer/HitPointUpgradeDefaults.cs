using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The three layers that a hit point saved before templates is upgraded to (a text, an image
    /// background of 760 by 163 centred on the hit point, and a line from the image), with the
    /// fixed ids that tie them to the default templates.
    /// </summary>
    public static class HitPointUpgradeDefaults
    {
        public static class RectLayerBase
        {
            // The legacy rectangle's lower left corner relative to its size: centred across,
            // standing on the hit point.
            public static readonly Vector2 LegacyNormalizedAnchor = new Vector2(-0.5f, 0f);

            public static readonly float X = 760f * LegacyNormalizedAnchor.x;
            public static readonly float Y = 163f * LegacyNormalizedAnchor.y;
        }

        public static class TextLayer
        {
            public static readonly Guid LayerId = new Guid("6f1d3c1e-2b7a-4e43-9a51-0d8e5c2f7a10");
        }

        public static class ImageLayer
        {
            public static readonly Guid LayerId = new Guid("a2c45e9b-7d10-4f6e-8b3a-51e2d9c0f4b7");
        }

        public static class TargetLineLayer
        {
            public static readonly Guid LayerId = new Guid("3e8b0f52-c6d4-4a1f-b7e9-2d5a0c8f6e31");

            // The legacy line started from the background
            public static readonly Guid AnchorLayer = ImageLayer.LayerId;
        }
    }
}
