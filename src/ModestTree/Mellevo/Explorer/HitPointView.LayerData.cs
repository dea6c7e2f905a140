/*
 * Adds the data-driven half of the image and text layer views: read-only properties over their
 * current state, and an ApplyData that pushes a layer change into the view. A full apply binds the
 * view to the change's layer id and sets every property from the change value or a default. A
 * partial apply expects that same id and calls only the setters whose values the change holds.
 * Interactability is never stored; it is derived from the action type, which both views compute
 * through the shared GetActionType.
 */
using System;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public partial class HitPointView
    {
        public partial class ImageLayerView
        {
            public string LayerName { get; private set; }
            /// <summary>
            /// Read from _actionType, so turning interactability off means setting the action type
            /// to None.
            /// </summary>
            public bool ImageInteractable => _actionType != ActionData.ActionTypes.None;
            public bool Interactable => ImageInteractable;
            /// <summary>
            /// Gives Guid.Empty when no target layer has been set.
            /// </summary>
            public Guid TextLayerTarget => _textLayerTarget ?? Guid.Empty;
            public float TopOffset => _topOffset;
            public float BottomOffset => _bottomOffset;
            public float LeftOffset => _leftOffset;
            public float RightOffset => _rightOffset;

            /// <summary>
            /// A full apply sets every value, falling back to the defaults; a partial apply sets
            /// only the values the change data holds. A non-interactable image takes no action.
            /// </summary>
            public void ApplyData(HitPointImageLayerChangeData data, StateData state, bool applyFull)
            {
                if (applyFull)
                {
                    // A view with no id yet (the default Guid) takes the change's id; a view
                    // already bound accepts only its own layer, otherwise the assertion fails.
                    Assert.That(_layerId == default || _layerId == data.LayerId);
                    _layerId = data.LayerId;
                    ApplyName(data.LayerName ?? "Image");
                    ApplyIsVisible(data.IsVisible ?? true);
                    ApplyLayerOrder(data.LayerOrder ?? 0);
                    // Size and position go through as nullable values with no default, in both
                    // modes; what a null means is left to ApplyRect.
                    ApplyRect(data.Width, data.Height, data.X, data.Y);
                    ApplyImageColor(data.ImageColor ?? HitPointDefaults.ImageLayer.ImageColor);
                    // Example: ImageInteractable true with no ImageActionData gives
                    // ActionData.Defaults.ActionType; false gives None whatever the action data
                    // holds.
                    ApplyActionType(GetActionType(data.ImageInteractable ?? HitPointDefaults.ImageLayer.ImageInteractable, data.ImageActionData));
                    ApplyMediaSettings(data.MediaSettings);
                    ApplyAutoScaleToFitText(data.AutoScaleToFitText ?? HitPointDefaults.ImageLayer.AutoScaleToFitText);
                    ApplyTextLayerTarget(data.TextLayerTarget ?? HitPointDefaults.ImageLayer.TextLayerTarget);
                    ApplyOffsets(data.TopOffset ?? HitPointDefaults.ImageLayer.TopOffset, data.BottomOffset ?? HitPointDefaults.ImageLayer.BottomOffset,
                        data.LeftOffset ?? HitPointDefaults.ImageLayer.LeftOffset, data.RightOffset ?? HitPointDefaults.ImageLayer.RightOffset);
                    ApplyIsDefaultHexBackground(data.IsDefaultHexBackground ?? HitPointDefaults.ImageLayer.IsDefaultHexBackground);
                    return;
                }

                // A partial apply expects the view to carry this change's id already, normally
                // from an earlier full apply.
                Assert.IsEqual(_layerId, data.LayerId);
                if (data.LayerName != null) ApplyName(data.LayerName);
                if (data.IsVisible != null) ApplyIsVisible(data.IsVisible.Value);
                if (data.LayerOrder != null) ApplyLayerOrder(data.LayerOrder.Value);
                // Any one of the four being set is enough to call ApplyRect, and the other three
                // go along as null.
                if (data.Width != null || data.Height != null || data.X != null || data.Y != null) ApplyRect(data.Width, data.Height, data.X, data.Y);
                if (data.ImageColor != null) ApplyImageColor(data.ImageColor.Value);
                if (data.ImageInteractable != null || data.ImageActionData != null)
                {
                    // Unset interactability keeps the current one. Example: the image has action
                    // None and the change holds only ImageActionData; interactable resolves to
                    // false, so the type stays None and the new action data alone does not make it
                    // clickable.
                    ApplyActionType(GetActionType(data.ImageInteractable ?? _actionType != ActionData.ActionTypes.None, data.ImageActionData));
                }
                if (data.MediaSettings != null) ApplyMediaSettings(data.MediaSettings);
                if (data.AutoScaleToFitText != null) ApplyAutoScaleToFitText(data.AutoScaleToFitText.Value);
                if (data.TextLayerTarget != null) ApplyTextLayerTarget(data.TextLayerTarget);
                // Called on every partial apply, even when all four offsets are null; leaving
                // unset offsets alone is up to ApplyOffsets.
                ApplyOffsets(data.TopOffset, data.BottomOffset, data.LeftOffset, data.RightOffset);
                if (data.IsDefaultHexBackground != null) ApplyIsDefaultHexBackground(data.IsDefaultHexBackground.Value);
            }
        }

        public partial class TextLayerView
        {
            public string LayerName { get; private set; }
            public bool TextInteractable => _actionType != ActionData.ActionTypes.None;
            public bool Interactable => TextInteractable;
            public UnityEngine.Color TextColor => _textColor;
            /// <summary>
            /// Read live from _textElement's ResizeTextForBestFit rather than from a field kept by
            /// this view.
            /// </summary>
            public bool AutoScaleText => _textElement.ResizeTextForBestFit;

            /// <summary>
            /// Same rules as the image layer: full applies fall back to the text defaults, partial
            /// applies change only what is set.
            /// </summary>
            public void ApplyData(HitPointTextLayerChangeData data, StateData state, bool applyFull)
            {
                if (applyFull)
                {
                    Assert.That(_layerId == default || _layerId == data.LayerId);
                    _layerId = data.LayerId;
                    ApplyName(data.LayerName ?? "Text");
                    ApplyIsVisible(data.IsVisible ?? true);
                    // Text defaults to order 1 and the image to 0, so unset text and image layers
                    // get different orders.
                    ApplyLayerOrder(data.LayerOrder ?? 1);
                    ApplyRect(data.Width, data.Height, data.X, data.Y);
                    ApplyText(data.Text ?? HitPointDefaults.TextLayer.PlaceholderText);
                    ApplyColor(data.FontSettings?.Color ?? HitPointDefaults.TextLayer.TextColor);
                    // The (int) cast truncates: a default of 24.9 would give 24.
                    ApplyFontSize(data.FontSettings?.Size ?? (int)HitPointDefaults.TextLayer.FontSize);
                    ApplyTextAnchor(data.TextAnchor ?? HitPointDefaults.TextLayer.TextAnchor);
                    ApplyHorizontalWrapMode(data.HorizontalWrapMode ?? HitPointDefaults.TextLayer.HorizontalWrapMode);
                    ApplyVerticalWrapMode(data.VerticalWrapMode ?? HitPointDefaults.TextLayer.VerticalWrapMode);
                    ApplyAutoScaleText(data.AutoScaleText ?? false);
                    ApplyActionType(GetActionType(data.TextInteractable ?? HitPointDefaults.TextLayer.TextInteractable, data.TextActionData));
                    return;
                }

                Assert.IsEqual(_layerId, data.LayerId);
                if (data.LayerName != null) ApplyName(data.LayerName);
                if (data.IsVisible != null) ApplyIsVisible(data.IsVisible.Value);
                if (data.LayerOrder != null) ApplyLayerOrder(data.LayerOrder.Value);
                if (data.Width != null || data.Height != null || data.X != null || data.Y != null) ApplyRect(data.Width, data.Height, data.X, data.Y);
                if (data.Text != null) ApplyText(data.Text);
                // FontSettings may be null; the ?. checks let a change set colour or size alone,
                // each applied only when present.
                if (data.FontSettings?.Color != null) ApplyColor(data.FontSettings.Color.Value);
                if (data.FontSettings?.Size != null) ApplyFontSize(data.FontSettings.Size.Value);
                if (data.TextAnchor != null) ApplyTextAnchor(data.TextAnchor.Value);
                if (data.HorizontalWrapMode != null) ApplyHorizontalWrapMode(data.HorizontalWrapMode.Value);
                if (data.VerticalWrapMode != null) ApplyVerticalWrapMode(data.VerticalWrapMode.Value);
                if (data.AutoScaleText != null) ApplyAutoScaleText(data.AutoScaleText.Value);
                if (data.TextInteractable != null || data.TextActionData != null)
                {
                    ApplyActionType(GetActionType(data.TextInteractable ?? _actionType != ActionData.ActionTypes.None, data.TextActionData));
                }
            }
        }

        /// <summary>
        /// Example: GetActionType(true, null) gives ActionData.Defaults.ActionType, as does action
        /// data whose ActionType is null; GetActionType(false, anything) gives None.
        /// </summary>
        static ActionData.ActionTypes GetActionType(bool interactable, ActionData actionData)
        {
            return interactable ? actionData?.ActionType ?? ActionData.Defaults.ActionType : ActionData.ActionTypes.None;
        }
    }
}
