/*
 * Holds string constants for hint keys and editor ids, grouped into nested classes, where a
 * decorator group also carries its own Id beside its keys. Nothing here keeps values unique, and
 * some keys share one string across groups.
 */
namespace ModestTree.Mellevo
{
    /// <summary>
    /// Hint keys and editor ids used by the Talsalio editors, grouped by the editor or decorator that
    /// reads them.
    /// </summary>
    public static class TalsalioHints
    {
        public static class AnimateLegacyModeDecorator
        {
            public const string Id = "AnimateLegacyMode";

            public const string LegacyMode = "LegacyMode";
        }

        public static class AssetReferenceEditor
        {
            /// <summary>
            /// Same string as FileReferenceEditor.AllowedFileType, so either constant names one
            /// key.
            /// </summary>
            public const string AllowedFileType = "AllowedFileType";
        }

        /// <summary>
        /// Each value equals its constant's name; AssetReferenceEditor, FileReferenceEditor,
        /// SceneReferenceEditor and PlayerObjectReferenceEditor also name nested groups of this
        /// class that hold their hint keys.
        /// </summary>
        public static class EditorIds
        {
            public const string FileReferenceEditor = "FileReferenceEditor";
            public const string AssetReferenceEditor = "AssetReferenceEditor";
            public const string SceneReferenceEditor = "SceneReferenceEditor";
            public const string DropdownListEditor = "DropdownListEditor";
            public const string ListEditor = "ListEditor";
            public const string ArrayEditor = "ArrayEditor";
            public const string PlayerObjectReferenceEditor = "PlayerObjectReferenceEditor";
        }

        public static class FileReferenceEditor
        {
            public const string AllowedFileType = "AllowedFileType";
        }

        public static class Gizmo2dPropertyDecorator
        {
            /// <summary>
            /// Differs from GizmoPropertyDecorator.Id only by the 2d suffix, and the two groups
            /// define separate key sets.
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
            public const string Id = "Gizmos";

            public const string ForceLegacyMode = "ForceLegacyMode";

            public const string Relative = "Relative";

            public const string Transform = "Transform";

            /// <summary>
            /// These carry bare strings, unlike ViewportSyncButtonsDecorator's Position and
            /// Rotation, whose values are prefixed with Sync, so the two pairs are distinct keys.
            /// </summary>
            public const string Position = "Position";
            public const string Rotation = "Rotation";
            public const string Scale = "Scale";

            public const string ModeChangeCallback = "ModeChangeCallback";

            public const string FocusGameObject = "FocusGameObject";

            public const string LightType = "LightType";

            public const string CameraNearClip = "CameraNearClip";

            public const string CameraFarClip = "CameraFarClip";

            public const string CameraIsOrthographic = "CameraIsOrthographic";

            public const string CameraFov = "CameraFov";

            public const string CameraAspect = "CameraAspect";

            public const string Light = "Light";

            public const string StartPosition = "StartPosition";

            public const string StartRotation = "StartRotation";

            public const string LocalToWorld = "LocalToWorld";
        }

        /// <summary>
        /// Constant names and values differ here: the values carry a MultiCoord prefix.
        /// </summary>
        public static class MultiCoordEditor
        {
            public const string IsHorizontal = "MultiCoordHorizontal";

            public const string IsVertical = "MultiCoordVertical";
        }

        public static class PlayerObjectReferenceEditor
        {
            /// <summary>
            /// Same string as SceneReferenceEditor.AllowedTypes.
            /// </summary>
            public const string AllowedTypes = "AllowedTypes";
        }

        public static class PrimitiveEditor
        {
            public const string MultiLine = "MultiLine";
        }

        public static class ResetButtonsDecorator
        {
            public const string Id = "ResetButtons";

            /// <summary>
            /// The value is prefixed with Reset while the constant is just SceneModel.
            /// </summary>
            public const string SceneModel = "ResetSceneModel";
        }

        public static class SceneReferenceEditor
        {
            public const string AllowedTypes = "AllowedTypes";
        }

        public static class SymbolReferenceEditor
        {
            public const string AllowedAttributes = "AllowedAttributes";
        }

        public static class ViewportSyncButtonsDecorator
        {
            /// <summary>
            /// Sits beside the two Sync-prefixed keys this group defines.
            /// </summary>
            public const string Id = "ViewportSync";

            public const string Position = "SyncPosition";

            public const string Rotation = "SyncRotation";
        }
    }
}
