using System;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Every member is a compile-time string constant, so its text is copied into each assembly
    /// that uses it; renaming a value changes the key at those sites only after they are rebuilt.
    /// </summary>
    public static class EditHints
    {
        public static class AnimateLegacyModeDecorator
        {
            public const string Id = "AnimateLegacyMode";
            public const string LegacyMode = "LegacyMode";
        }

        /// <summary>
        /// AllowedFileType holds the same text here and in FileReferenceEditor, so a setting added
        /// through either name is one key; changing one value alone would split them.
        /// </summary>
        public static  class AssetReferenceEditor
        {
            // Should be added to regular FileNode properties to restrict files to the given extension
            // ie. key.AddSetting(EditHints.AssetReferenceEditor.AllowedFileType, ".ogg")
            public const string AllowedFileType = "AllowedFileType";
        }

        public static class Common
        {
            public const string DisplayName = "DisplayName";

            public const string EditorType = "EditorType";

            // If using multiple property views on the same data, then independent editors can be created for both
            // Otherwise you would get the same editor for the same property

            public const string EditorId = "EditorId";

            /// <summary>
            /// Common keys are meant to apply to any property regardless of editor; names specific
            /// to one editor belong in that editor's nested class.
            /// </summary>
            public const string ReadOnly = "ReadOnly";

            public const string Category = "Category";

            public const string PropertyView = "PropertyView";

            public const string PropertyProvider = "PropertyProvider";

            public const string SortOrder = "SortOrder";

            public const string Decorator = "Decorator";

            /// <summary>
            /// CategorySortOrder and CategoryClosedByDefault are distinct keys from SortOrder and
            /// Category, so the category and each property inside it are ordered separately.
            /// </summary>
            public const string CategorySortOrder = "CategorySortOrder";

            public const string CategoryClosedByDefault = "CategoryClosedByDefault";

            public const string Condition = "Condition";

            public const string Hidden = "Hidden";

            public const string Tooltip = "Tooltip";

            public const string DefaultValue = "DefaultValue";

            // For numbers, allows defining minimum value
            // eg, intNode.AddSetting(Min, 0)
            // or vector3Node.AddSetting(Min, Vector3.zero)
            public const string Min = "Min";

            // For numbers, allows defining maximum value
            // eg, floatNode.AddSetting(Max, 100.0f)
            public const string Max = "Max";

            // If this is a collection, allows defining how each item in the collection should be displayed
            // Which means that if you set this value, it will be treated as if the collection
            // was not a collection, and item as an enumerable would
            public const string CollectionItem = "CollectionItem";

            public const string AvailableValues = "AvailableValues";

            public const string Revert = "Revert";

            // When the property is null or unset, use this string instead
            // This is used for example for the 'Camera Type' property of a Camera
            // by default this is set to 'Normal', but can be set to something else
            // to give users more information about what to do in that case
            public const string UnsetValueDisplayText = "UnsetValueDisplayText";

            // Associates with app service method
            public const string Execution = "Execution";
            public const string PassThroughEditorId = "PassThroughEditorId";

            // For colors
            public const string HasAlpha = "HasAlpha";
        }

        public static class EditorIds
        {
            public const string FileReferenceEditor = "FileReferenceEditor";
            public const string AssetReferenceEditor = "AssetReferenceEditor";
            public const string SceneReferenceEditor = "SceneReferenceEditor";
            public const string DropdownListEditor = "DropdownListEditor";
            public const string ListEditor = "ListEditor";
            public const string ArrayEditor = "ArrayEditor";
            public const string PlayerObjectReferenceEditor = "PlayerObjectReferenceEditor";
            public const string FloatSliderEditor = "FloatSliderEditor";
            public const string FloatInputAndSliderEditor = "FloatInputAndSliderEditor";
        }

        public static class FileReferenceEditor
        {
            // If you only want to let users select from a specific file type
            public const string AllowedFileType = "AllowedFileType";
        }

        public static class Gizmo2dPropertyDecorator
        {
            /// <summary>
            /// The decorator Id values differ from their class names ("Gizmos2d" here, "Gizmos",
            /// "ResetButtons", "ViewportSync"), so matching must use these constants rather than
            /// the type name.
            /// </summary>
            public const string Id = "Gizmos2d";
            public const string Anchor = "Anchor";
            public const string OffsetX = "OffsetX";
            public const string OffsetY = "OffsetY";
            public const string Width = "Width";
            public const string Height = "Height";
            public const string FixedAspectRatio = "FixedAspectRatio";
        }

        public static class GizmoPropertyDecorator
        {
            /// <summary>
            /// GizmoPropertyDecorator and AnimateLegacyModeDecorator both carry a legacy-mode key,
            /// stored as "ForceLegacyMode" and "LegacyMode", which are distinct keys.
            /// </summary>
            public const string Id = "Gizmos";

            public const string ForceLegacyMode = "ForceLegacyMode";
            public const string Relative = "Relative";

            public const string Transform = "Transform";
            public const string Position = "Position";
            public const string Rotation = "Rotation";
            public const string Scale = "Scale";

            // Displays bones and other things instead of standard gizmo
            public const string ModeChangeCallback = "ModeChangeCallback";

            // When an object is focused, it will try to keep that object
            // in the center of the screen AND will apply zoom to it
            public const string FocusGameObject = "FocusGameObject";

            public const string LightType = "LightType";
            public const string CameraNearClip = "CameraNearClip";
            public const string CameraFarClip = "CameraFarClip";
            public const string CameraIsOrthographic = "CameraIsOrthographic";
            public const string CameraFov = "CameraFov";
            public const string CameraAspect = "CameraAspect";
            public const string Light = "Light";

            // Used for camera
            public const string StartPosition = "StartPosition";
            public const string StartRotation = "StartRotation";

            // These will gizmos to appear in world space even though they don't necessarily exist
            // in the game world
            // For scenes, this will use the scene root node's LocToWorld, which is modified through
            // the context menu in the scene panel
            public const string LocalToWorld = "LocalToWorld";
        }

        public static class MultiCoordEditor
        {
            // For vector3 and vector 4
            public const string IsHorizontal = "MultiCoordHorizontal";
            public const string IsVertical = "MultiCoordVertical";
        }

        public static class PlayerObjectReferenceEditor
        {
            // Currently not supported - need to define this at runtime based on all concrete
            // classes that are derived from this type
            public const string AllowedTypes = "AllowedTypes";
        }

        public static class PrimitiveEditor
        {
            // Multi line will show as a text area instead of a input field
            // Can use TextArea resource for background if desired instead of plain
            // background
            public const string MultiLine = "MultiLine";
        }

        public static class ResetButtonsDecorator
        {
            public const string Id = "ResetButtons";
            /// <summary>
            /// The stored key is "ResetSceneModel", not the member name "SceneModel".
            /// </summary>
            public const string SceneModel = "ResetSceneModel";
        }

        public static class SceneReferenceEditor
        {
            // If you only want to let users select from a specific scene type
            public const string AllowedTypes = "AllowedTypes";
        }

        public static class ScriptEditor
        {
            public const string AllowedAttributes = "AllowedAttributes";
        }

        public static class ViewportSyncButtonsDecorator
        {
            public const string Id = "ViewportSync";
            /// <summary>
            /// Position and Rotation here are stored as "SyncPosition" and "SyncRotation", so they
            /// do not equal GizmoPropertyDecorator.Position and Rotation, which are stored as
            /// "Position" and "Rotation".
            /// </summary>
            public const string Position = "SyncPosition";
            public const string Rotation = "SyncRotation";
        }
    }
}
