/*
 * Holds optional text-font overrides (font id, size, color, style) plus an identifying Id, and
 * looks those values up for a given state. Apply overlays one instance on another, Clear resets
 * it, and PopulateFromFontSettings fills every optional field from a source or from Defaults. The
 * resolvers come in two families that share the same per-field TryGetLocal and GetDefault logic.
 * DataResolver reads the FontSettings stored directly on a StateData, while ActionDataResolver
 * reads the FontSettings inside the action data of a scene object or tool action in that state.
 * Resolvers exposes one shared instance of each.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
	public class FontSettings
    {
        /// <summary>
        /// Id is not nullable, unlike the other fields, so Apply always copies it from a non-null
        /// other; Guid.Empty marks a cleared instance.
        /// </summary>
        public Guid Id;
        public Guid? Font;
        public int? Size;
        public Color? Color;
        public Styles? Style;

        /// <summary>
        /// Copies Id unconditionally, even when other.Id is Guid.Empty. The optional fields follow
        /// overlay rules: a set value in other wins, and a null keeps the current one. A null other
        /// changes nothing, Id included.
        /// </summary>
        public void Apply(FontSettings other)
        {
            if (other == null)
                return;

            Id = other.Id;
            Font = other.Font ?? Font;
            Size = other.Size ?? Size;
            Color = other.Color ?? Color;
            Style = other.Style ?? Style;
        }

        public void Clear()
        {
            Id = Guid.Empty;
            Font = null;
            Size = null;
            Color = null;
            Style = null;
        }

        /// <summary>
        /// Fills Font, Size, Color and Style from sourceData where set, else from Defaults; Id is
        /// left untouched. With a null sourceData, data ends up with a Guid.Empty font, size 50,
        /// white and Styles.Default.
        /// </summary>
        public static void PopulateFromFontSettings
            (FontSettings data, FontSettings sourceData)
        {
            data.Font = sourceData != null &&
                sourceData.Font.HasValue
                    ? sourceData.Font.Value
                    : Defaults.Font;

            data.Size = sourceData != null &&
                sourceData.Size.HasValue
                    ? sourceData.Size.Value
                    : Defaults.Size;

            data.Color = sourceData != null &&
                sourceData.Color.HasValue
                    ? sourceData.Color.Value
                    : Defaults.Color;

            data.Style = sourceData != null &&
                sourceData.Style.HasValue
                    ? sourceData.Style.Value
                    : Defaults.Style;
        }

        /// <summary>
        /// Reads and writes the same five names in the same order regardless of version.
        /// </summary>
        public class Serializer : Serializer<FontSettings>
        {
            public override void SerializeConstructor(FontSettings value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Font", value.Font);
                writer.Write("Size", value.Size);
                writer.Write("Color", value.Color);
                writer.Write("Style", value.Style);
            }

            public override FontSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new FontSettings();

                data.Id = reader.Read<Guid>("Id");
                data.Font = reader.Read<Guid?>("Font");
                data.Size = reader.Read<int?>("Size");
                data.Color = reader.Read<Color?>("Color");
                data.Style = reader.Read<Styles?>("Style");

                return data;
            }
        }

        /// <summary>
        /// Shared resolver instances, one per field for state-level lookups and one per field for
        /// action-level lookups.
        /// </summary>
        public static class Resolvers
        {
            public static readonly FontResolver Font
                = new FontResolver();

            public static readonly SizeResolver Size
                = new SizeResolver();

            public static readonly ColorResolver Color
                = new ColorResolver();

            public static readonly StyleResolver Style
                = new StyleResolver();

            #region Actions
            public static readonly ActionFontResolver ActionFont
                = new ActionFontResolver();

            public static readonly ActionSizeResolver ActionSize
                = new ActionSizeResolver();

            public static readonly ActionColorResolver ActionColor
                = new ActionColorResolver();

            public static readonly ActionStyleResolver ActionStyle
                = new ActionStyleResolver();
            #endregion
        }

        #region Resolvers
        /// <summary>
        /// Resolves a font field from the FontSettings attached directly to a StateData.
        /// </summary>
        public abstract class DataResolver<T> : DataResolver<FontSettings, T>
        {
            protected sealed override bool TryGetFromSceneObject
                (Pid sceneObjectId, StateData state, out T value)
            {
                throw new NotImplementedException();
            }

            protected sealed override bool TryGetFromState
                (StateData state, out T value)
            {
                // A null state or a state without FontSettings skips GetStateValue. In those
                // cases, and when GetStateValue reports false, value is reset to GetDefault() and
                // false is returned, so callers always get a usable value.
                if(state?.FontSettings != null &&
                    GetStateValue(state.FontSettings, state, out value))
                {
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromStateToolAction
                (Guid actionId, StateData state, out T value)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Resolves a font field from the FontSettings nested in action data, either for one scene
        /// object or for one tool action of a state.
        /// </summary>
        public abstract class ActionDataResolver<T> : DataResolver<FontSettings, T>
        {
            protected sealed override bool TryGetFromSceneObject
                (Pid sceneObjectId, StateData state, out T value)
            {
                // A null state or missing change data leaves sceneObjectState null, which leads to
                // the default below.
                var sceneObjectState = state?.GetSceneObjectChangeData
                    (sceneObjectId, false);

                // The change data, its ActionData and that FontSettings must all exist before
                // GetSceneObjectValue is asked.
                if(sceneObjectState?.ActionData?.FontSettings != null &&
                    GetSceneObjectValue(sceneObjectState.ActionData.FontSettings,
                        sceneObjectId, state, out value))
                {
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected sealed override bool TryGetFromState
                (StateData owningState, out T value)
            {
                throw new NotImplementedException();
            }

            protected sealed override bool TryGetFromStateToolAction
                (Guid toolId, StateData state, out T value)
            {
                var toolActionState = state?.GetToolActionData
                    (toolId, false);

                // Only a missing tool-action entry goes straight to the default here. Unlike the
                // scene-object path, a null ActionData or FontSettings is still handed to
                // GetStateToolActionValue.
                if(toolActionState != null)
                {
                    if(GetStateToolActionValue(
                        toolActionState?.ActionData?.FontSettings, toolId,
                            state, out value))
                    {
                        return true;
                    }
                }

                value = GetDefault();
                return false;
            }
        }

        /// <summary>
        /// Each field resolver returns the field's value and true when it is set, else the matching
        /// Defaults entry and false. E.g. a FontSettings with Size null yields 50 and false from
        /// SizeResolver. The four classes differ only in the field they read.
        /// </summary>
        public class FontResolver : DataResolver<Guid>
        {
            protected override bool TryGetLocal(FontSettings data, out Guid value)
            {
                if(data != null && data.Font.HasValue)
                {
                    value = data.Font.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override Guid GetDefault()
            {
                return FontSettings.Defaults.Font;
            }
        }

        public class SizeResolver : DataResolver<int>
        {
            protected override bool TryGetLocal(FontSettings data, out int value)
            {
                if(data != null && data.Size.HasValue)
                {
                    value = data.Size.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override int GetDefault()
            {
                return FontSettings.Defaults.Size;
            }
        }

        public class ColorResolver : DataResolver<Color>
        {
            protected override bool TryGetLocal(FontSettings data, out Color value)
            {
                if(data != null && data.Color.HasValue)
                {
                    value = data.Color.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override Color GetDefault()
            {
                return FontSettings.Defaults.Color;
            }
        }

        public class StyleResolver : DataResolver<Styles>
        {
            protected override bool TryGetLocal(FontSettings data, out Styles value)
            {
                if(data != null && data.Style.HasValue)
                {
                    value = data.Style.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override Styles GetDefault()
            {
                return FontSettings.Defaults.Style;
            }
        }
        #endregion

        #region Action Resolvers
        /// <summary>
        /// Same per-field logic as the state-level resolvers, plugged into the action-level lookup
        /// of ActionDataResolver.
        /// </summary>
        public class ActionFontResolver : ActionDataResolver<Guid>
        {
            protected override bool TryGetLocal(FontSettings data, out Guid value)
            {
                if(data != null && data.Font.HasValue)
                {
                    value = data.Font.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override Guid GetDefault()
            {
                return FontSettings.Defaults.Font;
            }
        }

        public class ActionSizeResolver : ActionDataResolver<int>
        {
            protected override bool TryGetLocal(FontSettings data, out int value)
            {
                if(data != null && data.Size.HasValue)
                {
                    value = data.Size.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override int GetDefault()
            {
                return FontSettings.Defaults.Size;
            }
        }

        public class ActionColorResolver : ActionDataResolver<Color>
        {
            protected override bool TryGetLocal(FontSettings data, out Color value)
            {
                if(data != null && data.Color.HasValue)
                {
                    value = data.Color.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override Color GetDefault()
            {
                return FontSettings.Defaults.Color;
            }
        }

        public class ActionStyleResolver : ActionDataResolver<Styles>
        {
            protected override bool TryGetLocal(FontSettings data, out Styles value)
            {
                if(data != null && data.Style.HasValue)
                {
                    value = data.Style.Value;
                    return true;
                }

                value = GetDefault();
                return false;
            }

            protected override Styles GetDefault()
            {
                return FontSettings.Defaults.Style;
            }
        }
        #endregion

        /// <summary>
        /// Fallback values shared by PopulateFromFontSettings and every resolver's GetDefault. They
        /// are readonly, so they are fixed once the class is initialized.
        /// </summary>
        public static class Defaults
        {
            public static readonly Guid Font =
                Guid.Empty;

            public static readonly int Size =
                50;

            public static readonly Color Color =
                UnityEngine.Color.white;

            public static readonly Styles Style =
                Styles.Default;
        }

        /// <summary>
        /// Has a single member, so any resolved Style is Default.
        /// </summary>
        public enum Styles
        {
            Default
        }
    }
}
