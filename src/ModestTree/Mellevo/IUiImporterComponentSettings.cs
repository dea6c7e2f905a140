/*
 * Central string keys and enums for the property editor and gizmo code. CommonEditHints holds
 * general hint keys, and TalsalioHints groups keys by the editor or decorator they belong to, most
 * groups pairing an Id string with their option keys. WebServerControllerIds names two
 * controllers. The enums give user complexity tiers, gizmo visual styles and the places XML can
 * come from. Because the string value is the key itself, two constants with the same text are the
 * same key, as the two AllowedFileType entries show.
 */
namespace ModestTree.Mellevo
{
    /// <summary>
    /// General hint key names for edit properties; every constant here has a value equal to its own
    /// name.
    /// </summary>
    public static class CommonEditHints
    {
        public const string DisplayName = "DisplayName";
        public const string EditorType = "EditorType";
        public const string EditorId = "EditorId";
        public const string ReadOnly = "ReadOnly";
        public const string Complexity = "Complexity";
        public const string Category = "Category";
        public const string PropertyView = "PropertyView";
        public const string PropertyProvider = "PropertyProvider";
        public const string SortOrder = "SortOrder";
        public const string Decorator = "Decorator";
        public const string CategorySortOrder = "CategorySortOrder";
        public const string CategoryClosedByDefault = "CategoryClosedByDefault";
        public const string Condition = "Condition";
        public const string Hidden = "Hidden";
        public const string Tooltip = "Tooltip";
        public const string DefaultValue = "DefaultValue";
        public const string Min = "Min";
        public const string Max = "Max";
        public const string CollectionItem = "CollectionItem";
        public const string AvailableValues = "AvailableValues";
        public const string Revert = "Revert";
        public const string UnsetValueDisplayText = "UnsetValueDisplayText";
        public const string PassThroughEditorId = "PassThroughEditorId";
        public const string HasAlpha = "HasAlpha";
    }

    /// <summary>
    /// Lowercase controller names, kept apart from the hint keys in this file.
    /// </summary>
    public static class WebServerControllerIds
    {
        public const string Assets = "assets";
        public const string Editor = "editor";
    }

    /// <summary>
    /// Hint keys grouped by editor or decorator; unlike CommonEditHints, some values differ from
    /// the constant name, as MultiCoordEditor.IsHorizontal shows.
    /// </summary>
    public static class TalsalioHints
    {
        public static class FileReferenceEditor
        {
            /// <summary>
            /// Same text as AssetReferenceEditor.AllowedFileType, so both constants name one key.
            /// </summary>
            public const string AllowedFileType = "AllowedFileType";
        }

        public static class MultiCoordEditor
        {
            public const string IsHorizontal = "MultiCoordHorizontal";
            public const string IsVertical = "MultiCoordVertical";
        }

        public static class GizmoPropertyDecorator
        {
            /// <summary>
            /// Group id for the 3D gizmo decorator; it differs from Gizmo2dPropertyDecorator.Id,
            /// which is Gizmos2d.
            /// </summary>
            public const string Id = "Gizmos";

            /// <summary>
            /// A separate key from AnimateLegacyModeDecorator.LegacyMode, since the strings differ.
            /// </summary>
            public const string ForceLegacyMode = "ForceLegacyMode";
            public const string Relative = "Relative";
            public const string Transform = "Transform";
            public const string Position = "Position";
            public const string Rotation = "Rotation";
            public const string Scale = "Scale";
            public const string ModeChangeCallback = "ModeChangeCallback";
            public const string FocusGameObject = "FocusGameObject";

            // Light
            public const string LightType = "LightType";

            // Camera
            public const string CameraNearClip = "CameraNearClip";
            /// <summary>
            /// Camera keys cover near and far clip, orthographic flag, field of view and aspect.
            /// </summary>
            public const string CameraFarClip = "CameraFarClip";
            public const string CameraIsOrthographic = "CameraIsOrthographic";
            public const string CameraFov = "CameraFov";
            public const string CameraAspect = "CameraAspect";

            public const string Light = "Light";

            /// <summary>
            /// StartPosition and StartRotation go with PositionNotRelativeToStartRotation, whose
            /// BoolProperty variant is a distinct key because its string differs.
            /// </summary>
            public const string StartPosition = "StartPosition";
            public const string StartRotation = "StartRotation";
            public const string PositionNotRelativeToStartRotation = "PositionNotRelativeToStartRotation";
            public const string PositionNotRelativeToStartRotationBoolProperty = "PositionNotRelativeToStartRotationBoolProperty";
        }

        /// <summary>
        /// Editor id strings; the first three share both name and text with the editor hint groups
        /// declared in this class.
        /// </summary>
        public static class EditorIds
        {
            public const string FileReferenceEditor = "FileReferenceEditor";
            public const string AssetReferenceEditor = "AssetReferenceEditor";
            public const string SceneReferenceEditor = "SceneReferenceEditor";
            public const string StandardObjectReferenceEditor = "StandardObjectReferenceEditor";
            public const string DropdownListEditor = "DropdownListEditor";
        }

        public static class AssetReferenceEditor
        {
            /// <summary>
            /// Same text as FileReferenceEditor.AllowedFileType, so the two are one key.
            /// </summary>
            public const string AllowedFileType = "AllowedFileType";
        }

        public static class PrimitiveEditor
        {
            public const string MultiLine = "MultiLine";
        }

        public static class Gizmo2dPropertyDecorator
        {
            /// <summary>
            /// 2D layout keys follow: anchor, X and Y offsets, width, height and a fixed aspect
            /// ratio flag.
            /// </summary>
            public const string Id = "Gizmos2d";

            public const string Anchor = "Anchor";
            public const string OffsetX = "OffsetX";
            public const string OffsetY = "OffsetY";
            public const string Width = "Width";
            public const string Height = "Height";
            public const string FixedAspectRatio = "FixedAspectRatio";
        }

        public static class ViewportSyncButtonsDecorator
        {
            public const string Id = "ViewportSync";

            /// <summary>
            /// The Sync prefix keeps these apart from GizmoPropertyDecorator's Position and
            /// Rotation keys, which share the constant names but not the text.
            /// </summary>
            public const string Position = "SyncPosition";
            public const string Rotation = "SyncRotation";
        }

        public static class ResetButtonsDecorator
        {
            public const string Id = "ResetButtons";

            /// <summary>
            /// Prefixed value, so it is not the same key as any plain SceneModel string.
            /// </summary>
            public const string SceneModel = "ResetSceneModel";
        }

        public static class SceneReferenceEditor
        {
            /// <summary>
            /// AllowedTypes is a different key from the AllowedFileType used by the file and asset
            /// groups.
            /// </summary>
            public const string AllowedTypes = "AllowedTypes";
        }

        public static class AnimateLegacyModeDecorator
        {
            public const string Id = "AnimateLegacyMode";
            public const string LegacyMode = "LegacyMode";
        }
    }

    /// <summary>
    /// Implicit values run from Basic at 0 through Advanced 1 and Expert 2 to Programmer 3.
    /// </summary>
    public enum UserComplexityMode
    {
        Basic,
        Advanced,
        Expert,
        Programmer
    }

    /// <summary>
    /// PositionStyle is 0, so it is what an unset GizmoStyle field holds.
    /// </summary>
    public enum GizmoStyle
    {
        PositionStyle,
        RotationStyle,
        ScaleStyle,
        SunStyle,
        PanStyle,
    }

    /// <summary>
    /// None is 0, so a default XmlSources value means no source.
    /// </summary>
    public enum XmlSources
    {
        None,
        Text,
        EditorPrefs,
        FileIo,
        Resources,
        PlayerPrefs,
    }
}
