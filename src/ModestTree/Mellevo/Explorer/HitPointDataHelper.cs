using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Static helpers for moving marker data between the legacy flat format and the layered format,
    /// and for filling unset layer values from a template.
    /// </summary>
    public static class HitPointDataHelper
    {
        /// <summary>
        /// Returns new change data holding exactly three layers, text then image then target line,
        /// each keyed by the fixed upgrade layer ids so later template lookups by id find them.
        /// </summary>
        public static HitPointChangeData UpgradeHitPointData(
            LegacyHitPointChangeData legacyData)
        {
            // For the most part we want to be able to only serialize the data that has been changed, rather
            // than serializing the default data as well
            //
            // This is actually easier to do with the HitPointChangeData serialization model that we're upgrading
            // to because it enforces only serializing non-null fields, since that greatly simplifies the data
            // model and how we use it
            var newHitPoint = new HitPointChangeData()
            {
                Id = ConvertIdToPid(legacyData.Id),
                Name = legacyData.Name,
                Position = legacyData.Position,
                Rotation = legacyData.Rotation,
                Scale = legacyData.Scale,
                Enabled = legacyData.Enabled,
                EnabledInXr = legacyData.EnabledInXr,
                FaceCamera = legacyData.FaceCamera,
                RenderOnTop = legacyData.RenderOnTop,
                ScaleWithCameraDistance = legacyData.ScaleWithCameraDistance,
                ScaleFactor = legacyData.ScaleFactor,
            };

            // Ignoring relative to target object because this was only ever false
            _ = legacyData.RelativeToTarget;

            // First the text layer
            var textLayer = new HitPointTextLayerChangeData()
            {
                LayerId = HitPointUpgradeDefaults.TextLayer.LayerId,
                // Always overwrite layer name and display to force it to match old data
                LayerName = null,
                IsVisible = legacyData.DisplayText,
                // Don't apply rect values since they're in the wrong coordinate system, so leave null
                // to let them be loaded from the template
                LayerOrder = null,
                X = null,
                Y = null,
                Width = null,
                Height = null,
                // Apply text values
                Text = legacyData.Text,
                FontSettings = legacyData.FontSettings,
                TextAnchor = legacyData.TextAnchor,
                HorizontalWrapMode = legacyData.HorizontalWrapMode,
                VerticalWrapMode = legacyData.VerticalWrapMode,
                AutoScaleText = null,
                TextInteractable = null,
                // Only apply pointer data to the text layer if there are no background image pointer actions
                // to handle
                TextActionData = (legacyData.DisplayBackground == false)
                    ? legacyData.ActionData
                    : null,
            };
            // Text, image and pointer action data are copied as they stand, while the rect fields
            // stay null so the template's rect is used when the template is applied.
            newHitPoint.LayerChanges.Add(textLayer);

            // Then the image layer
            var imageLayer = new HitPointImageLayerChangeData()
            {
                LayerId = HitPointUpgradeDefaults.ImageLayer.LayerId,
                LayerName = null,
                IsVisible = legacyData.DisplayBackground,
                // Don't apply rect values since they're in the wrong coordinate system, so leave null
                // to let them be loaded from the template
                LayerOrder = null,
                X = null,
                Y = null,
                Width = null,
                Height = null,
                // Apply image values in the same way we did for text
                MediaSettingsId = legacyData.MediaSettingsId,
                MediaSettings = legacyData.MediaSettings,
                ImageColor = legacyData.BackgroundColor,
                ImageInteractable = null,
                // Only handle pointer events on the background itself if the text and background area
                // aren't the same. If we apply pointer data directly to both layers for that case then
                // both layers would process it and the event would get sent twice
                ImageActionData = (legacyData.DisplayBackground != false)
                    ? legacyData.ActionData
                    : null,
                // Apply new upgraded image values
                AutoScaleToFitText = null,
                TextLayerTarget = null,
                TopOffset = null,
                BottomOffset = null,
                LeftOffset = null,
                RightOffset = null,
            };
            // Enable the hex image mask for upgraded hit points that were using the hex background type
            if (legacyData.BackgroundType == LegacyHitPointChangeData.BackgroundTypeEnum.Hex)
            {
                // This is only ever set to true here, so non-hex legacy data keeps the flag at its
                // unset value.
                imageLayer.IsDefaultHexBackground = true;
            }
            // The text and image action assignments test DisplayBackground in opposite ways, so
            // the legacy ActionData ends up on exactly one of the two layers and is never on both.
            newHitPoint.LayerChanges.Add(imageLayer);

            // Finally the target line layer
            var targetLineLayer = new HitPointTargetLineLayerChangeData()
            {
                LayerId = HitPointUpgradeDefaults.TargetLineLayer.LayerId,
                LayerName = null,
                IsVisible = legacyData.DisplayLine,
                // Don't apply rect values since they're in the wrong coordinate system, so leave null
                // to let them be loaded from the template
                LayerOrder = null,
                // Target line specific values
                AnchorLayer = null,
                LineStartWidth = (legacyData.LineStartWidth != null)
                    // Convert to mm since this is now a 2d value rather than 3d
                    ? legacyData.LineStartWidth.Value * 1000f
                    : (float?)null,
                LineEndWidth = (legacyData.LineEndWidth != null)
                    // Convert to mm since this is now a 2d value rather than 3d
                    ? legacyData.LineEndWidth.Value * 1000f
                    : (float?)null,
                LineColor = legacyData.LineColor,
                TargetObjectId = legacyData.TargetObjectId,
            };
            // The target line keeps TargetObjectId from the legacy data, but AnchorLayer stays
            // null so the template chooses which layer the line starts from.
            newHitPoint.LayerChanges.Add(targetLineLayer);

            // Only the fields copied above carry legacy values, and every field set to null is
            // filled later from the template.
            return newHitPoint;
        }

        /// <summary>
        /// Wraps a Guid as a Pid with a fixed first argument of -2 and the Guid's string form, so
        /// the same Guid always maps to an equal Pid.
        /// </summary>
        public static Pid ConvertIdToPid(Guid id)
        {
            // Guid.ToString() with no format gives the lowercase hyphenated "D" form, and the
            // result depends on that format.
            return new Pid(-2, id.ToString());
        }

        /// <summary>
        /// True only for the three fixed layer ids used by the upgrade and by both built-in
        /// templates, and true no matter what type the layer has.
        /// </summary>
        public static bool IsDefaultLayer(Guid id)
        {
            return id == HitPointUpgradeDefaults.TextLayer.LayerId
                || id == HitPointUpgradeDefaults.ImageLayer.LayerId
                || id == HitPointUpgradeDefaults.TargetLineLayer.LayerId;
        }

        /// <summary>
        /// Returns each layer id from the old side that is missing from the new side or has a
        /// different type there, mapped to its old type. A null template stands for the three
        /// built-in layers.
        /// </summary>
        public static Dictionary<Guid, Type> GetDeletedLayers(
            HitPointTemplateData oldTemplate, HitPointTemplateData newTemplate)
        {
            // Since cases like this can happen very regularly we use pooling to minimize
            // the number of GC allocated dictionaries this creates
            var oldLayerIdsToTypes = DictionaryPool<Guid, Type>.Instance.Spawn();

            // Dictionary.Add throws if a template holds two layers with the same LayerId, so layer
            // ids must be unique within a template.
            if (oldTemplate != null)
            {
                foreach (var layer in oldTemplate.Layers)
                {
                    // The key is the runtime type of the layer, so a subclass counts as a
                    // different type from its base.
                    oldLayerIdsToTypes.Add(layer.LayerId, layer.GetType());
                }
            }
            else
            {
                // Handle built in hit point legacy data and upgraded ids
                oldLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TextLayer.LayerId,
                    typeof(HitPointTextLayerData));
                oldLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.ImageLayer.LayerId,
                    typeof(HitPointImageLayerData));
                // A null old template is treated like the built-in hit point layers, which is the
                // layout legacy data is upgraded to.
                oldLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TargetLineLayer.LayerId,
                    typeof(HitPointTargetLineLayerData));
            }

            // A second pooled dictionary, which must also go back to the pool before the method
            // returns.
            var newLayerIdsToTypes = DictionaryPool<Guid, Type>.Instance.Spawn();

            if (newTemplate != null)
            {
                foreach (var layer in newTemplate.Layers)
                {
                    // As on the old side, a duplicate LayerId here throws from Add.
                    newLayerIdsToTypes.Add(layer.LayerId, layer.GetType());
                }
            }
            else
            {
                // Handle built in hit point legacy data and upgraded ids
                newLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TextLayer.LayerId,
                    typeof(HitPointTextLayerData));
                newLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.ImageLayer.LayerId,
                    typeof(HitPointImageLayerData));
                // A null new template is treated the same way, so two null templates give an empty
                // result.
                newLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TargetLineLayer.LayerId,
                    typeof(HitPointTargetLineLayerData));
            }

            // A layer is removed when its id is missing from the new template or the layer
            // with that id has a different type there, so keep the old type for each of them
            var layersToRemove = new Dictionary<Guid, Type>();

            // A layer whose id stays the same but whose type changes shows up here and also in
            // GetAddedLayers, which makes a type change count as a removal followed by an
            // addition.
            foreach (var kvp in oldLayerIdsToTypes)
            {
                var id = kvp.Key;
                var oldType = kvp.Value;
                Type newType;

                // Uses an exact Type comparison, so a subclass of the old type still counts as a
                // change.
                if (!newLayerIdsToTypes.TryGetValue(id, out newType)
                    || newType != oldType)
                {
                    // Add entry to the dictionary of removed layers to output
                    layersToRemove.Add(id, oldType);
                }
            }

            // Despawn using DictionaryPool so we don't constantly allocate dictionaries for each instance
            DictionaryPool<Guid, Type>.Instance.Despawn(oldLayerIdsToTypes);
            // Both pooled dictionaries go back to the pool before returning, and only the freshly
            // allocated result leaves the method. If Add throws above, the pooled dictionaries are
            // not returned.
            DictionaryPool<Guid, Type>.Instance.Despawn(newLayerIdsToTypes);

            // The caller owns the result dictionary, which is empty when nothing was removed.
            return layersToRemove;
        }

        /// <summary>
        /// Mirror of GetDeletedLayers: returns each layer id from the new side that is missing from
        /// the old side or has a different type there, mapped to its new type. A null template
        /// stands for the three built-in layers.
        /// </summary>
        public static Dictionary<Guid, Type> GetAddedLayers(
            HitPointTemplateData oldTemplate, HitPointTemplateData newTemplate)
        {
            // Since cases like this can happen very regularly we use pooling to minimize
            // the number of GC allocated dictionaries this creates
            var oldLayerIdsToTypes = DictionaryPool<Guid, Type>.Instance.Spawn();

            if (oldTemplate != null)
            {
                foreach (var layer in oldTemplate.Layers)
                {
                    // Dictionary.Add throws if a template holds two layers with the same LayerId.
                    oldLayerIdsToTypes.Add(layer.LayerId, layer.GetType());
                }
            }
            else
            {
                // Handle built in hit point legacy data and upgraded ids
                oldLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TextLayer.LayerId,
                    typeof(HitPointTextLayerData));
                oldLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.ImageLayer.LayerId,
                    typeof(HitPointImageLayerData));
                // A null old template is treated as the built-in three layers.
                oldLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TargetLineLayer.LayerId,
                    typeof(HitPointTargetLineLayerData));
            }

            // A second pooled dictionary, which goes back to the pool before the method returns.
            var newLayerIdsToTypes = DictionaryPool<Guid, Type>.Instance.Spawn();

            if (newTemplate != null)
            {
                foreach (var layer in newTemplate.Layers)
                {
                    // The key is the runtime type of the layer, so subclasses are told apart from
                    // their base.
                    newLayerIdsToTypes.Add(layer.LayerId, layer.GetType());
                }
            }
            else
            {
                // Handle built in hit point legacy data and upgraded ids
                newLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TextLayer.LayerId,
                    typeof(HitPointTextLayerData));
                newLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.ImageLayer.LayerId,
                    typeof(HitPointImageLayerData));
                // With two null templates both sides are equal, so the result is empty.
                newLayerIdsToTypes.Add(
                    HitPointUpgradeDefaults.TargetLineLayer.LayerId,
                    typeof(HitPointTargetLineLayerData));
            }

            // A layer is added when its id is missing from the old template or the layer
            // with that id has a different type there, so keep the new type for each of them
            var layersToAdd = new Dictionary<Guid, Type>();

            // The type stored is the new type, so the caller can build the matching change data
            // through GetHitPointLayerChangeType.
            foreach (var kvp in newLayerIdsToTypes)
            {
                var id = kvp.Key;
                var newType = kvp.Value;
                Type oldType;

                // The rule matches GetDeletedLayers, so a type change under the same id appears in
                // both results.
                if (!oldLayerIdsToTypes.TryGetValue(id, out oldType)
                    || oldType != newType)
                {
                    // Add entry to the dictionary of added layers to output
                    layersToAdd.Add(id, newType);
                }
            }

            // Despawn using DictionaryPool so we don't constantly allocate dictionaries for each instance
            DictionaryPool<Guid, Type>.Instance.Despawn(oldLayerIdsToTypes);
            // Both pooled dictionaries are handed back, and only the result escapes.
            DictionaryPool<Guid, Type>.Instance.Despawn(newLayerIdsToTypes);

            // The caller owns the returned dictionary.
            return layersToAdd;
        }

        /// <summary>
        /// Maps a template layer type to the change-data type for it, using exact type matches
        /// only. Any new template layer type needs a branch here before the final checks.
        /// </summary>
        public static Type GetHitPointLayerChangeType(Type templateLayerType)
        {
            if (templateLayerType == typeof(HitPointTextLayerData))
            {
                return typeof(HitPointTextLayerChangeData);
            }

            if (templateLayerType == typeof(HitPointImageLayerData))
            {
                return typeof(HitPointImageLayerChangeData);
            }

            if (templateLayerType == typeof(HitPointTargetLineLayerData))
            {
                return typeof(HitPointTargetLineLayerChangeData);
            }

            // The two base types are checked only after the concrete types, since the comparisons
            // are exact and never match a subclass.
            if (templateLayerType ==  typeof(HitPointTemplateRectLayerDataBase))
            {
                return typeof(HitPointRectLayerChangeDataBase);
            }

            if (templateLayerType ==  typeof(HitPointTemplateLayerDataBase))
            {
                return typeof(HitPointLayerChangeDataBase);
            }

            // A subclass of the template layer base with no branch above throws
            // NotImplementedException rather than falling back to a base change type.
            if (templateLayerType.IsSubclassOf(typeof(HitPointTemplateLayerDataBase)))
            {
                throw new NotImplementedException($"Need handling for template layer type '{templateLayerType}'");
            }

            // Any type outside the template layer hierarchy, such as a change-data type, throws
            // InvalidOperationException.
            throw new InvalidOperationException(
                $"Cannot handle unrelated type of '{templateLayerType}'");
        }

        /// <summary>
        /// Fills every null value in the hit point and its layers from the template, and adds a
        /// change layer for any template layer that is missing one. Values that are already set are
        /// kept, so running it again changes nothing.
        /// </summary>
        public static void ApplyTemplateDataToHitPointChangeData(
            HitPointTemplateData templateData, HitPointChangeData hitPoint)
        {
            // Handle applying default values to the properties of the base layer changes
            // based on the base values from the template
            void ApplyHitPointTemplateBaseValues(
                HitPointLayerChangeDataBase hitPointLayer, HitPointTemplateLayerDataBase templateLayer,
                HitPointTemplateData templateData)
            {
                // The change layer and the template layer must share a LayerId, which the lookup
                // below by id ensures.
                Assert.IsEqual(hitPointLayer.LayerId, templateLayer.LayerId);

                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.LayerName == null)
                {
                    hitPointLayer.LayerName = templateLayer.LayerName;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.IsVisible == null)
                {
                    hitPointLayer.IsVisible = templateLayer.IsVisible;
                }

                // If data doesn't have a value specified then default to the template layer order
                if (hitPointLayer.LayerOrder == null)
                {
                    // The layer order is the template layer's index in the template's layer list.
                    // For example, the built-in target line, added third, gets order 2.
                    var layerOrder = templateData.Layers.IndexOf(templateLayer);
                    hitPointLayer.LayerOrder = layerOrder;
                }
            }

            // Handle applying default values to the properties of the rect layer changes
            // based on the rect values from the template
            void ApplyHitPointTemplateRectValues(
                HitPointRectLayerChangeDataBase hitPointLayer, HitPointTemplateRectLayerDataBase templateLayer)
            {
                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.X == null)
                {
                    var x = templateLayer.X;
                    hitPointLayer.X = x;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.Y == null)
                {
                    var y = templateLayer.Y;
                    hitPointLayer.Y = y;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.Width == null)
                {
                    var width = templateLayer.Width;
                    hitPointLayer.Width = width;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.Height == null)
                {
                    var height = templateLayer.Height;
                    hitPointLayer.Height = height;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointLayer.Rotation == null)
                {
                    var rotation = templateLayer.Rotation;
                    hitPointLayer.Rotation = rotation;
                }
            }

            // Handle applying default values to the properties of the image layer changes
            // based on the image values from the template
            void ApplyHitPointTemplateImageValues(
                HitPointImageLayerChangeData hitPointImageLayer, HitPointImageLayerData templateImageLayer)
            {
                // Merge in serialized default image data to the non-null fields in hit point data
                if (templateImageLayer.MediaSettings != null)
                {
                    // The template MediaSettings are duplicated before the hit point settings are
                    // applied on top, so the shared template instance is not changed. This step
                    // runs even when the hit point already has MediaSettings.
                    var combinedMediaSettings = templateImageLayer.MediaSettings.DuplicateData();
                    combinedMediaSettings.Apply(hitPointImageLayer.MediaSettings);
                    // Whenever the template has MediaSettings, the hit point ends up with a new
                    // merged object in place of its own.
                    hitPointImageLayer.MediaSettings = combinedMediaSettings;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.ImageColor == null)
                {
                    hitPointImageLayer.ImageColor = templateImageLayer.ImageColor;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.ImageInteractable == null)
                {
                    hitPointImageLayer.ImageInteractable = templateImageLayer.ImageInteractable;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.AutoScaleToFitText == null)
                {
                    hitPointImageLayer.AutoScaleToFitText = templateImageLayer.AutoScaleToFitText;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.TextLayerTarget == null)
                {
                    hitPointImageLayer.TextLayerTarget = templateImageLayer.TextLayerTarget;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.TopOffset == null)
                {
                    hitPointImageLayer.TopOffset = templateImageLayer.TopOffset;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.BottomOffset == null)
                {
                    hitPointImageLayer.BottomOffset = templateImageLayer.BottomOffset;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.LeftOffset == null)
                {
                    hitPointImageLayer.LeftOffset = templateImageLayer.LeftOffset;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointImageLayer.RightOffset == null)
                {
                    hitPointImageLayer.RightOffset = templateImageLayer.RightOffset;
                }
            }

            // Handle applying default values to the properties of the text layer changes
            // based on the text values from the template
            void ApplyHitPointTemplateTextValues(
                HitPointTextLayerChangeData hitPointTextLayer, HitPointTextLayerData templateTextLayer)
            {
                // If data doesn't have a value specified then default to the template value
                if (hitPointTextLayer.Text == null)
                {
                    // Unset text is filled with the template placeholder text.
                    hitPointTextLayer.Text = templateTextLayer.PlaceHolderText;
                }

                // FontSettings is only created when the template gives a size or a color, so
                // otherwise a null FontSettings stays null.
                if (templateTextLayer.FontSize != null
                    || templateTextLayer.TextColor != null)
                {
                    // If data doesn't have a value specified then initialize the
                    // FontSettings object so it's not null
                    if (hitPointTextLayer.FontSettings == null)
                    {
                        hitPointTextLayer.FontSettings = new FontSettings();
                    }

                    // If data doesn't have a value specified then default to the template value
                    var fontSettings = hitPointTextLayer.FontSettings;
                    if (fontSettings.Color == null)
                    {
                        // If the template gives only a size, this can still assign a null
                        // TextColor.
                        fontSettings.Color = templateTextLayer.TextColor;
                    }

                    // The template font size is legacy data serialized as a float, but we now use int for font sizes
                    // so cast it to that and only set it if the data doesn't have a font size to default to
                    if (hitPointTextLayer.FontSettings.Size == null
                        && templateTextLayer.FontSize != null)
                    {
                        // Rounds a float size to the nearest int, for example 12.6 becomes 13.
                        // Mathf.RoundToInt rounds halves to the even number, so 12.5 becomes 12.
                        hitPointTextLayer.FontSettings.Size = UnityEngine.Mathf.RoundToInt(templateTextLayer.FontSize.Value);
                    }
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTextLayer.TextAnchor == null)
                {
                    hitPointTextLayer.TextAnchor = templateTextLayer.TextAnchor;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTextLayer.HorizontalWrapMode == null)
                {
                    hitPointTextLayer.HorizontalWrapMode = templateTextLayer.HorizontalWrapMode;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTextLayer.VerticalWrapMode == null)
                {
                    hitPointTextLayer.VerticalWrapMode = templateTextLayer.VerticalWrapMode;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTextLayer.AutoScaleText == null)
                {
                    hitPointTextLayer.AutoScaleText = templateTextLayer.AutoScaleText;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTextLayer.TextInteractable == null)
                {
                    hitPointTextLayer.TextInteractable = templateTextLayer.TextInteractable;
                }
            }

            // Handle applying default values to the properties of the target line layer changes
            // based on the target line values from the template
            void ApplyHitPointTemplateTargetLineValues(
                HitPointTargetLineLayerChangeData hitPointTargetLineLayer,
                HitPointTargetLineLayerData templateTargetLineLayer)
            {
                // If data doesn't have a value specified then default to the template value
                if (hitPointTargetLineLayer.AnchorLayer == null)
                {
                    // Target line layers get no rect values, since only base values and line
                    // values are applied to them.
                    hitPointTargetLineLayer.AnchorLayer = templateTargetLineLayer.AnchorLayer;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTargetLineLayer.LineStartWidth == null)
                {
                    hitPointTargetLineLayer.LineStartWidth = templateTargetLineLayer.LineStartWidth;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTargetLineLayer.LineEndWidth == null)
                {
                    hitPointTargetLineLayer.LineEndWidth = templateTargetLineLayer.LineEndWidth;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTargetLineLayer.LineAnchor == null)
                {
                    hitPointTargetLineLayer.LineAnchor = templateTargetLineLayer.LineAnchor;
                }

                // If data doesn't have a value specified then default to the template value
                if (hitPointTargetLineLayer.LineColor == null)
                {
                    hitPointTargetLineLayer.LineColor = templateTargetLineLayer.LineColor;
                }
            }

            // First handle applying values from the template to all the hit point's base
            // class fields if any are null
            var hitPointData = hitPoint;
            // Only these three top-level fields come from the template, and Enabled, ScaleFactor
            // and the transform are left as they are.
            if (hitPointData.FaceCamera == null)
            {
                hitPointData.FaceCamera = templateData.FaceCamera;
            }
            if (hitPointData.RenderOnTop == null)
            {
                hitPointData.RenderOnTop = templateData.RenderOnTop;
            }
            if (hitPointData.ScaleWithCameraDistance == null)
            {
                hitPointData.ScaleWithCameraDistance = templateData.ScaleWithCameraDistance;
            }

            // The default layer changes are all using the Guids of the template to define their
            // layer ids, so we can find them just by searching for matching ids
            //
            // This is easier with the new data format because we now split the three built in
            // layers into separate class types, so we can just cast to them before finding them
            foreach (var templateLayer in templateData.Layers)
            {
                // Each branch tests one exact layer kind and then continues, so a layer type not
                // listed here is skipped without any change.
                var templateTextLayer = templateLayer as HitPointTextLayerData;
                if (templateTextLayer != null)
                {
                    // Find the associated text layer change, making one if it doesn't already exist
                    var textLayer = hitPoint.LayerChanges
                        .OfType<HitPointTextLayerChangeData>()
                        .SingleOrDefault(layer => layer.LayerId == templateLayer.LayerId);

                    if (textLayer == null)
                    {
                        textLayer = new HitPointTextLayerChangeData();
                        textLayer.LayerId = templateTextLayer.LayerId;
                        // A new change layer starts with all fields null, so every value comes
                        // from the template.
                        hitPoint.LayerChanges.Add(textLayer);
                    }

                    ApplyHitPointTemplateBaseValues(textLayer, templateTextLayer, templateData);
                    // The rect values are applied to text and image layers only.
                    ApplyHitPointTemplateRectValues(textLayer, templateTextLayer);
                    ApplyHitPointTemplateTextValues(textLayer, templateTextLayer);
                    continue;
                }

                var templateImageLayer = templateLayer as HitPointImageLayerData;
                if (templateImageLayer != null)
                {
                    // Find the associated image layer change, making one if it doesn't already exist
                    var imageLayer = hitPoint.LayerChanges
                        .OfType<HitPointImageLayerChangeData>()
                        .SingleOrDefault(layer => layer.LayerId == templateLayer.LayerId);

                    if (imageLayer == null)
                    {
                        imageLayer = new HitPointImageLayerChangeData();
                        imageLayer.LayerId = templateImageLayer.LayerId;
                        hitPoint.LayerChanges.Add(imageLayer);
                    }

                    ApplyHitPointTemplateBaseValues(imageLayer, templateImageLayer, templateData);
                    ApplyHitPointTemplateRectValues(imageLayer, templateImageLayer);
                    ApplyHitPointTemplateImageValues(imageLayer, templateImageLayer);
                    continue;
                }

                var templateTargetLineLayer = templateLayer as HitPointTargetLineLayerData;
                if (templateTargetLineLayer != null)
                {
                    // Find the associated target line layer change, making one if it doesn't already exist
                    var targetLineLayer = hitPoint.LayerChanges
                        .OfType<HitPointTargetLineLayerChangeData>()
                        .SingleOrDefault(layer => layer.LayerId == templateLayer.LayerId);

                    if (targetLineLayer == null)
                    {
                        targetLineLayer = new HitPointTargetLineLayerChangeData();
                        targetLineLayer.LayerId = templateTargetLineLayer.LayerId;
                        hitPoint.LayerChanges.Add(targetLineLayer);
                    }

                    ApplyHitPointTemplateBaseValues(targetLineLayer, templateTargetLineLayer, templateData);
                    ApplyHitPointTemplateTargetLineValues(targetLineLayer, templateTargetLineLayer);
                    continue;
                }
            }
        }
    }
}
