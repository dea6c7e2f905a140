/*
 * Holds the id, the Ribbon_UI@Ribbon_Root key and the entry names of the ribbon root as const
 * strings, each value spelled exactly as its identifier. Because const values are compiled into
 * each caller, editing a value here changes nothing in code built earlier until that code is
 * rebuilt. The entries are grouped by prefix or suffix, such as Expand, Animation, pnl_ and the
 * _ph suffix. Those groups follow each other only in declaration order, and C# attaches no meaning
 * to that order.
 */
namespace ModestTree.UiSchema.Ribbon_UI
{
    public static class Ribbon_Root
    {
        public const string GlobalId = "Ribbon_Root";
        public const string UiKey = "Ribbon_UI@Ribbon_Root";
        /// <summary>
        /// Six entries ending in _ph name undo, redo and the four state commands. The suffix is
        /// part of each value: Undo_ph is the string "Undo_ph", not "Undo".
        /// </summary>
        public const string Undo_ph = "Undo_ph";
        public const string Redo_ph = "Redo_ph";
        public const string NewState_ph = "NewState_ph";
        public const string ResetState_ph = "ResetState_ph";
        public const string DeleteState_ph = "DeleteState_ph";
        public const string DuplicateState_ph = "DuplicateState_ph";
        public const string IsolateObjects = "IsolateObjects";
        public const string ShowHideObjects = "ShowHideObjects";
        /// <summary>
        /// The unchecked and checked icon names pair with ShowHideObjects just above them.
        /// </summary>
        public const string ShowHideObjectsUncheckIcon = "ShowHideObjectsUncheckIcon";
        public const string ShowHideObjectsCheckIcon = "ShowHideObjectsCheckIcon";
        public const string Focus = "Focus";
        public const string ClearAllEffects = "ClearAllEffects";
        public const string Highlight = "Highlight";
        public const string GlowObject = "GlowObject";
        public const string XrayObject = "XrayObject";
        public const string NormalColor = "NormalColor";
        public const string SolidColor = "SolidColor";
        public const string ColorLabel = "ColorLabel";
        public const string NoColor = "NoColor";
        public const string EffectColor = "EffectColor";
        public const string NoColorSelectedDash = "NoColorSelectedDash";
        /// <summary>
        /// Hitpoint_Tool_ph spells point with a lower-case p, while HitPoint_ph and HitPoints_ph
        /// further down use a capital P; the values keep each spelling.
        /// </summary>
        public const string Hitpoint_Tool_ph = "Hitpoint_Tool_ph";
        public const string Label_Tool_ph = "Label_Tool_ph";
        public const string Mode_Expand_ph = "Mode_Expand_ph";
        public const string Mode_Animate_ph = "Mode_Animate_ph";
        public const string Mode_Free_ph = "Mode_Free_ph";
        public const string Free_Text = "Free_Text";
        /// <summary>
        /// Expand_Placeholders and Animation_Placeholders start the expand and animation groups.
        /// ExpandPointX through ExpandAxisZ give one name per axis for both point and axis, six in
        /// all.
        /// </summary>
        public const string Expand_Placeholders = "Expand_Placeholders";
        public const string ExpandModeDropdown_ph = "ExpandModeDropdown_ph";
        public const string ExpandRoot_ph = "ExpandRoot_ph";
        public const string ExpandRoot_Text = "ExpandRoot_Text";
        public const string ExpandPointPanel = "ExpandPointPanel";
        public const string ExpandPointX = "ExpandPointX";
        public const string ExpandPointY = "ExpandPointY";
        public const string ExpandPointZ = "ExpandPointZ";
        public const string ExpandAxisX = "ExpandAxisX";
        public const string ExpandAxisY = "ExpandAxisY";
        public const string ExpandAxisZ = "ExpandAxisZ";
        public const string ExpandTimeline_ph = "ExpandTimeline_ph";
        public const string Animation_Placeholders = "Animation_Placeholders";
        public const string AnimationRootDropdown_ph = "AnimationRootDropdown_ph";
        public const string AnimationDropdown_ph = "AnimationDropdown_ph";
        public const string AnimFreqDropdown_ph = "AnimFreqDropdown_ph";
        public const string AnimSpeedDropdown_ph = "AnimSpeedDropdown_ph";
        public const string AnimationTimeline_ph = "AnimationTimeline_ph";
        /// <summary>
        /// ph_AnimationPreview puts ph first, the only entry here that does so.
        /// </summary>
        public const string ph_AnimationPreview = "ph_AnimationPreview";
        public const string img_Stop = "img_Stop";
        public const string img_Play = "img_Play";
        /// <summary>
        /// The six names starting with pnl_ open the skybox, properties, language, Xapi, templates
        /// and default-styles groups.
        /// </summary>
        public const string pnl_Skybox = "pnl_Skybox";
        public const string AmbientLightLabel = "AmbientLightLabel";
        public const string AmbientLight = "AmbientLight";
        public const string SceneLightLabel = "SceneLightLabel";
        public const string SceneLight = "SceneLight";
        public const string Skybox_ph = "Skybox_ph";
        public const string AddCustomSkybox_ph = "AddCustomSkybox_ph";
        public const string pnl_Properties = "pnl_Properties";
        public const string ARProperties_ph = "ARProperties_ph";
        public const string ColorProperties_ph = "ColorProperties_ph";
        public const string pnl_Language = "pnl_Language";
        public const string LanguageDropdown_ph = "LanguageDropdown_ph";
        public const string LanguageSettings_ph = "LanguageSettings_ph";
        public const string pnl_Xapi = "pnl_Xapi";
        public const string XapiStatements_ph = "XapiStatements_ph";
        public const string pnl_Templates = "pnl_Templates";
        public const string HitPoints_ph = "HitPoints_ph";
        public const string pnl_DefaultStyles = "pnl_DefaultStyles";
        public const string HitPointLabel = "HitPointLabel";
        public const string HitPoint_ph = "HitPoint_ph";
        public const string LabelLabel = "LabelLabel";
        public const string Label_ph = "Label_ph";
        public const string Publish_ph = "Publish_ph";
        public const string PublishIcon = "PublishIcon";
        public const string PublishText = "PublishText";
        /// <summary>
        /// Play_ph, StopButton and PlayButton carry the same values as in Ribbon_MiniButtons, which
        /// shares the Ribbon_UI prefix. Those strings alone therefore do not say which class they
        /// came from; UiKey does.
        /// </summary>
        public const string Play_ph = "Play_ph";
        public const string PlayText = "PlayText";
        public const string StopText = "StopText";
        public const string StopButton = "StopButton";
        public const string PlayButton = "PlayButton";
    }
}
