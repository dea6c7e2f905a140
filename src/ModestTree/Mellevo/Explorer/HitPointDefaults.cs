using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Fallback values for marker fields left unset. Several of them depend on DefaultsVersion, so
    /// they are read at the time they are used rather than stored.
    /// </summary>
    public static class HitPointDefaults
    {
        // Define defaults for spawning unspecified values under the hit point overriders
        // in a similar manner to the class defaults
        public const bool Enabled = true;

        public const bool EnabledInXr = true;

        public const bool FaceCamera = true;

        public const bool RenderOnTop = true;

        public const bool ScaleWithCameraDistance = false;

        /// <summary>
        /// This is static readonly rather than const, so it is read at runtime and not copied into
        /// callers at compile time.
        /// </summary>
        public static readonly float ScaleFactor = 0.5f;

        public static class RectLayerBase
        {
            public static float Width
            {
                get
                {
                    var version = DefaultsVersion.GetCurrentValue();
                    // Versions below 239 keep the larger legacy size, and version 239 and above
                    // use the newer one.
                    if (version < 239)
                    {
                        return 760f;
                    }

                    return 320f;
                }
            }

            public static float Height
            {
                get
                {
                    var version = DefaultsVersion.GetCurrentValue();
                    if (version < 239)
                    {
                        return 163f;
                    }

                    return 100f;
                }
            }

            public const float Rotation = 0f;

            /// <summary>
            /// The normalized anchor is shared with the upgrade defaults, so the legacy data and
            /// these defaults use the same anchor point.
            /// </summary>
            public static readonly Vector2 NormalizedAnchor =
                HitPointUpgradeDefaults.RectLayerBase.LegacyNormalizedAnchor;

            /// <summary>
            /// X and Y are computed on each read from the current Width and Height, so they
            /// follow DefaultsVersion changes.
            /// </summary>
            public static float X { get { return Width * NormalizedAnchor.x; } }

            public static float Y { get { return Height * NormalizedAnchor.y; } }
        }

        public static class ImageLayer
        {
            public static readonly UnityEngine.Color ImageColor = Color.white;

            public static bool ImageInteractable
            {
                get
                {
                    var version = DefaultsVersion.GetCurrentValue();
                    // Images were interactable by default below version 239 and are not
                    // interactable from version 239 on.
                    if (version < 239)
                    {
                        return true;
                    }

                    return false;
                }
            }

            public const bool AutoScaleToFitText = false;

            /// <summary>
            /// A null target means the image layer follows no text layer.
            /// </summary>
            public static readonly Guid? TextLayerTarget = null;

            public const float TopOffset = 0f;
            public const float BottomOffset = 0f;
            public const float LeftOffset = 0f;
            public const float RightOffset = 0f;

            public const bool IsDefaultHexBackground = false;
        }

        public static class TextLayer
        {
            public const string PlaceholderText = "Insert Text";
            public const float MinWidth = 0f;
            public const float MinHeight = 0f;

#pragma warning disable CS0618 // Type or member is obsolete
            public static readonly float FontSize = FontSettings.Defaults.Size;
#pragma warning restore CS0618 // Type or member is obsolete

            public static readonly TextAnchor TextAnchor = TextAnchor.MiddleCenter;

            public static readonly UnityEngine.Color TextColor = FontSettings.Defaults.Color;

            public const bool AutoScaleText = false;

            public static UnityEngine.HorizontalWrapMode HorizontalWrapMode
            {
                get
                {
                    var version = DefaultsVersion.GetCurrentValue();
                    // Below version 239 the text overflows in both directions; from 239 on it
                    // wraps horizontally and truncates vertically.
                    if (version < 239)
                    {
                        return HorizontalWrapMode.Overflow;
                    }

                    return HorizontalWrapMode.Wrap;
                }
            }

            public static UnityEngine.VerticalWrapMode VerticalWrapMode
            {
                get
                {
                    var version = DefaultsVersion.GetCurrentValue();
                    if (version < 239)
                    {
                        return VerticalWrapMode.Overflow;
                    }

                    return VerticalWrapMode.Truncate;
                }
            }

            public static bool TextInteractable
            {
                get
                {
                    var version = DefaultsVersion.GetCurrentValue();
                    if (version < 239)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public static class TargetLineLayer
        {
            // Don't allow for negative widths that cause the lines to invert their direction
            // and don't allow for zero width because that could cause the line renderer to start complaining
            // about having a line renderer with all zero valued points in it which is invalid
            //
            // Note that these values are in MILLIMETERS
            public const float LineStartWidth = 10f;
            public const float LineEndWidth = 10f;

            /// <summary>
            /// The anchor is a normalized point within the layer's rect.
            /// </summary>
            public static readonly Vector2 LineAnchor = new Vector2(0.5f, 0f);

            // Different legacy setups use different colored line renderers, just defaulting to white here
            public static readonly Color LineColor = Color.white;

            public static readonly Pid? TargetObjectId = null;
        }

        public static class LayerBase
        {
            public const bool IsVisible = true;
        }
    }
}
