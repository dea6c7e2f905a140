using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Built-in marker and label templates, rebuilt whenever DefaultsVersion changes.
    /// </summary>
    public static class DefaultTemplates
    {
        /// <summary>
        /// These ids are fixed, and changing them would stop stored references to the built-in
        /// templates from matching.
        /// </summary>
        public static readonly Guid BuiltInHitPointTemplateId =
            new Guid("257a9e76-dd33-49bd-98fa-11f67b3ae855");

        public static readonly Guid BuiltInLabelTemplateId =
            new Guid("062eaeab-3ced-48c4-9f5a-559f66b0324d");

        public const string BuiltInHitPointName = "Built in Hit Point";

        public const string BuiltInLabelName = "Built in Label";

        static HitPointTemplateData _builtInHitPointTemplateData;
        static int _cachedHitPointDefaultsVersion;

        public static HitPointTemplateData BuiltInHitPoint
        {
            get
            {
                // The template is rebuilt when DefaultsVersion changes, because the build depends
                // on the version. Callers holding an earlier instance keep the old data.
                if (_builtInHitPointTemplateData == null
                    || _cachedHitPointDefaultsVersion != DefaultsVersion.GetCurrentValue())
                {
                    BuildDefaultHitPointTemplateData();
                    // The version is read again after the build, so a version change during the
                    // build would not be detected.
                    _cachedHitPointDefaultsVersion = DefaultsVersion.GetCurrentValue();
                }

                return _builtInHitPointTemplateData;
            }
        }

        static HitPointTemplateData _builtInLabelTemplateData;
        static int _cachedLabelDefaultsVersion;

        public static HitPointTemplateData BuiltInLabel
        {
            get
            {
                if (_builtInLabelTemplateData == null
                    || _cachedLabelDefaultsVersion != DefaultsVersion.GetCurrentValue())
                {
                    BuildDefaultLabelTemplateData();
                    _cachedLabelDefaultsVersion = DefaultsVersion.GetCurrentValue();
                }

                return _builtInLabelTemplateData;
            }
        }

        /// <summary>
        /// The layers are added in the order text, image, target line, which gives them layer
        /// orders 0, 1 and 2.
        /// </summary>
        static void BuildDefaultHitPointTemplateData()
        {
            var template = new HitPointTemplateData();

            // Create default text layer
            var textLayer = new HitPointTextLayerData();
            textLayer.LayerId = HitPointUpgradeDefaults.TextLayer.LayerId;
            textLayer.LayerName = "Text";
            // The text rect is centered horizontally. With X = -300 and Width = 600 it spans -300
            // to 300.
            textLayer.X = -300f;
            textLayer.Y = 50f;
            textLayer.Width = 600f;
            textLayer.Height = 50f;
            textLayer.HorizontalWrapMode = HorizontalWrapMode.Wrap;
            textLayer.VerticalWrapMode = VerticalWrapMode.Overflow;
            textLayer.TextInteractable = false;
            template.Layers.Add(textLayer);

            // Create default image layer
            var imageLayer = new HitPointImageLayerData();
            imageLayer.LayerId = HitPointUpgradeDefaults.ImageLayer.LayerId;
            imageLayer.LayerName = "Image";
            // X = -380 with Width = 760 centers the image as well, spanning -380 to 380.
            imageLayer.X = -380f;
            imageLayer.Y = 0f;
            imageLayer.Width = 760f;
            imageLayer.Height = 160f;
            imageLayer.ImageInteractable = true;
            imageLayer.AutoScaleToFitText = true;
            // The image follows the text layer through its id, with the offsets set below as
            // padding around it.
            imageLayer.TextLayerTarget = textLayer.LayerId;
            imageLayer.TopOffset = 60;
            imageLayer.BottomOffset = 50;
            imageLayer.LeftOffset = 80;
            imageLayer.RightOffset = 80;
            template.Layers.Add(imageLayer);

            // Create default target line layer
            var targetLineLayer = new HitPointTargetLineLayerData();
            targetLineLayer.LayerId = HitPointUpgradeDefaults.TargetLineLayer.LayerId;
            targetLineLayer.LayerName = "Target Line";
            // The line starts from the image layer.
            targetLineLayer.AnchorLayer = imageLayer.LayerId;

            // From version 241 on, the line is hidden by default, and below 241 it keeps the
            // layer's default visibility.
            if (DefaultsVersion.GetCurrentValue() >= 241)
            {
                targetLineLayer.IsVisible = false;
            }

            template.Layers.Add(targetLineLayer);

            _builtInHitPointTemplateData = template;
        }

        /// <summary>
        /// The label template has only a text layer and a target line, so it has no image layer.
        /// </summary>
        static void BuildDefaultLabelTemplateData()
        {
            var template = new HitPointTemplateData();

            // Create default text layer
            var textLayer = new HitPointTextLayerData();
            textLayer.LayerId = HitPointUpgradeDefaults.TextLayer.LayerId;
            // X = -109.5 with Width = 219 centers the text, so it spans -109.5 to 109.5.
            textLayer.X = -109.5f;
            textLayer.Y = 0f;
            textLayer.Width = 219f;
            textLayer.Height = 50f;
            textLayer.HorizontalWrapMode = HorizontalWrapMode.Overflow;
            textLayer.VerticalWrapMode = VerticalWrapMode.Truncate;
            textLayer.TextAnchor = TextAnchor.LowerCenter;
            textLayer.TextInteractable = true;
            template.Layers.Add(textLayer);

            // Create default target line layer
            var targetLineLayer = new HitPointTargetLineLayerData();
            // The target line layer gets no LayerId of its own, so it keeps whatever value the
            // constructor gives it, which may be Guid.Empty. It anchors to the text layer.
            targetLineLayer.AnchorLayer = textLayer.LayerId;
            template.Layers.Add(targetLineLayer);

            _builtInLabelTemplateData = template;
        }
    }
}
