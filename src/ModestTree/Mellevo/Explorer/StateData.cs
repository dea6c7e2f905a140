/*
 * Holds one state's settings as optional overrides that sit on top of a parent state. It can merge
 * another state into this one, and it can read and write states across many stored format
 * versions. A null field means "not set here". The nested resolver classes turn that into a
 * concrete value by checking the state itself, then each ancestor through Parent, then the
 * matching entry in Defaults. Apply copies only the fields the other state sets, and merges keyed
 * collections entry by entry through the Get…ChangeData helpers, which create their containers on
 * demand. The Serializer writes fields under string keys, and on read it branches on the stored
 * version to upgrade older layouts into the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util.Debugging;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Nearly every setting is a nullable value or a reference, so a state can leave it unset. When
    /// read through Resolvers, an unset field takes its value from Parent or from Defaults. When
    /// merging with Apply, an unset field in the source is skipped.
    /// </summary>
    public class StateData
    {
        public enum CameraTransitionOrders
        {
            CameraFirst,
            CameraAfter,
            Simultaneous
        }

        public enum CameraTransitionStyles
        {
            Linear,
            EaseIn,
            EaseOut,
            EaseInOut
        }

        /// <summary>
        /// The alias names share underlying values with the first four names: OriginalState equals
        /// None (3) and Authoring equals Custom (0), so comparisons cannot tell them apart. Only
        /// Complete adds a new value.
        /// </summary>
        public enum ModelStates
        {
            Custom,
            Animation,
            Expand,
            None,

            // The same states under the names the newer tools use
            OriginalState = None,
            Authoring = Custom,
            /// <summary>
            /// Set explicitly to 4, the next value after None, so it does not collide with any
            /// existing member.
            /// </summary>
            Complete = 4,
        }

        /// <summary>
        /// Fallback values that the resolvers' GetDefault methods return when neither a state nor
        /// any of its ancestors sets a field. Entries whose types cannot be compile-time constants,
        /// such as Vector3, Quaternion, Color, Guid and lists, are static readonly fields instead
        /// of const.
        /// </summary>
        public static class Defaults
        {
            public const string Name = "Untitled State";
            public const string Description = "No Description";

            public const bool IsGroup = false;

            public const bool LoopAudio = true;

            public const bool IsListable = true;

            public const bool VrTeleport = false;
            public const bool VrTeleportSetsOrientation = false;

            public const bool ForceTeleport = false;
            public const bool EnableCameraTransition = true;

            public const float CameraTransitionTime = 1.0f;
            public static readonly CameraTransitionOrders CameraTransitionOrder = CameraTransitionOrders.Simultaneous;
            public static readonly CameraTransitionStyles CameraTransitionStyle = CameraTransitionStyles.EaseInOut;

            public const float StateTransitionTime = 1.0f;
            public static readonly ModelStates ModelState = ModelStates.None;
            public const float ModeTransitionTime = 1.0f;

            public static readonly StateId ParentStateId = StateId.Empty;

            public static readonly Vector3 VrTeleportPosition = Vector3.zero;
            public static readonly Quaternion VrTeleportRotation = Quaternion.identity;

            public static readonly Pid ExpandRoot = Pid.Empty;
            /// <summary>
            /// The default here is null, so FreeModeRoot lookups on a chain where no state sets a
            /// list hand back null rather than an empty list.
            /// </summary>
            public static readonly List<Pid> FreeModeRoots = null;

            public static readonly Guid SkyboxAssetKey = Guid.Empty;
            public static readonly Guid AudioAssetKey = Guid.Empty;

            public const float AmbientLight = 0.5f;
            public const float SceneLight = 0.5f;

            /// <summary>
            /// The Color32 components use a 0 to 255 scale, and Unity's implicit conversion turns
            /// them into a Color with 0 to 1 components.
            /// </summary>
            public static readonly Color FogColor = new Color32(209, 229, 227, 255);
            public const float FogDensity = 0.01f;
            public const bool ShowFog = false;

            /// <summary>
            /// These label colors are copied from other types' static defaults once, when this
            /// class is initialised.
            /// </summary>
            public static readonly Color LabelLineColor = HitPointDefaults.TargetLineLayer.LineColor;
            public static readonly Color LabelTextColor = FontSettings.Defaults.Color;
            public static readonly Color LabelBackgroundColor = HitPointDefaults.ImageLayer.ImageColor;

            public static readonly Color OverlayColor = SceneObjectChangeData.Defaults.OverlayColor;

            public static readonly Color TeleportColor = Color.yellow;

            /// <summary>
            /// Each of these lists is a single shared instance. Every resolver call that falls back
            /// to the default returns this same object.
            /// </summary>
            public static readonly List<ScriptCallSettings> OnStateEnteredScripts = new List<ScriptCallSettings>();
            public static readonly List<ScriptCallSettings> OnStateExitedScripts = new List<ScriptCallSettings>();
        }

        /// <summary>
        /// Holds one shared, stateless resolver per inheritable setting, for example
        /// StateData.Resolvers.AmbientLight.GetStateValue(state, out var light). The instances keep
        /// no per-call state, so one instance serves every caller.
        /// </summary>
        public static class Resolvers
        {
            public static readonly NameResolver Name = new NameResolver();
            public static readonly DescriptionResolver Description = new DescriptionResolver();
            public static readonly IsListableResolver IsListable = new IsListableResolver();
            public static readonly VrTeleportResolver VrTeleport = new VrTeleportResolver();
            public static readonly VrTeleportSetsOrientationResolver VrTeleportSetsOrientation = new VrTeleportSetsOrientationResolver();
            public static readonly ForceTeleportResolver ForceTeleport = new ForceTeleportResolver();
            public static readonly EnableCameraTransitionResolver EnableCameraTransition = new EnableCameraTransitionResolver();
            public static readonly CameraTransitionTimeResolver CameraTransitionTime = new CameraTransitionTimeResolver();
            public static readonly StateTransitionTimeResolver StateTransitionTime = new StateTransitionTimeResolver();
            public static readonly ModeTransitionTimeResolver ModeTransitionTime = new ModeTransitionTimeResolver();
            public static readonly CameraTransitionOrderResolver CameraTransitionOrder = new CameraTransitionOrderResolver();
            public static readonly CameraTransitionStyleResolver CameraTransitionStyle = new CameraTransitionStyleResolver();
            public static readonly ModelStateResolver ModelState = new ModelStateResolver();
            public static readonly VrTeleportPositionResolver VrTeleportPosition = new VrTeleportPositionResolver();
            public static readonly VrTeleportRotationResolver VrTeleportRotation = new VrTeleportRotationResolver();
            public static readonly ExpandRootResolver ExpandRoot = new ExpandRootResolver();
            public static readonly FreeModeRootResolver FreeModeRoot = new FreeModeRootResolver();
            public static readonly SkyboxAssetKeyResolver SkyboxAssetKey = new SkyboxAssetKeyResolver();
            public static readonly AmbientLightResolver AmbientLight = new AmbientLightResolver();
            public static readonly SceneLightResolver SceneLight = new SceneLightResolver();
            public static readonly LabelLineColorResolver LabelLineColor = new LabelLineColorResolver();
            public static readonly LabelBackgroundColorResolver LabelBackgroundColor = new LabelBackgroundColorResolver();
            public static readonly OverlayColorResolver OverlayColor = new OverlayColorResolver();
            public static readonly TeleportColorResolver TeleportColor = new TeleportColorResolver();
            public static readonly OnStateEnteredResolver OnStateEntered = new OnStateEnteredResolver();
            public static readonly OnStateExitedResolver OnStateExited = new OnStateExitedResolver();
        }

        /// <summary>
        /// Neither Apply nor Clear touches Id, so a merged or cleared state keeps its identity.
        /// </summary>
        public StateId Id;
        /// <summary>
        /// The resolvers, GetHitpointIds, GetSoundObjectIds and GetToolActionIds all recurse
        /// through this link. The chain must therefore end: a cycle would make those lookups
        /// recurse until the stack overflows.
        /// </summary>
        public StateData Parent;

        public string Name;
        public string Description;

        public bool? IsListable;

        public bool? VrTeleport;
        public bool? VrTeleportSetsOrientation;

        public bool? ForceTeleport;
        public bool? EnableCameraTransition;

        public float? CameraTransitionTime;
        public float? StateTransitionTime;
        public float? ModeTransitionTime;

        public ModelStates? ModelState;
        public CameraTransitionOrders? CameraTransitionOrder;
        public CameraTransitionStyles? CameraTransitionStyle;

        public Vector3? VrTeleportPosition;
        public Quaternion? VrTeleportRotation;

        // the root model to show when this state becomes active
        public Pid? ExpandRoot;

        // the root model(s) to show when this state becomes active and we are in a free-exploration mode
        public List<Pid> FreeModeRoots;

        public Guid? SkyboxAssetKey;

        public float? AmbientLight;
        public float? SceneLight;

        public Color? OverlayColor;
        public Color? TeleportColor;

        public Color? LabelLineColor;
        public Color? LabelBackgroundColor;

        /// <summary>
        /// Apply merges FontSettings through its own Apply method rather than replacing the object.
        /// </summary>
        public FontSettings FontSettings;

        public CameraChangeData CameraChange;

        /// <summary>
        /// A SortedList keeps the entries ordered by Pid. The serializer writes it as it stands.
        /// </summary>
        public SortedList<Pid, HitPointChangeData> HitPointChanges;

        /// <summary>
        /// The serializer copies this dictionary into a SortedList before writing, and the reader
        /// turns the SortedList back into a dictionary.
        /// </summary>
        public Dictionary<Pid, SceneObjectChangeData> SceneObjectChanges;

        public Dictionary<Pid, SoundObjectData> SoundObjectChanges;

        public List<ToolActionData> ToolActions;

        /// <summary>
        /// Apply replaces the whole list with a copy instead of merging individual tags.
        /// </summary>
        public List<string> Tags;

        public List<ScriptCallSettings> OnStateEnteredScripts;
        public List<ScriptCallSettings> OnStateExitedScripts;

        /// <summary>
        /// Apply does not merge this field and Clear does not reset it. It is only written and read
        /// by the Serializer.
        /// </summary>
        public string GenerationInfo;

        /// <summary>
        /// Layers other on top of this state: a scalar is replaced only where other holds a
        /// non-null value, so other wins wherever it sets something and this state keeps everything
        /// else. For example, this.AmbientLight = 0.3, other.AmbientLight = null and
        /// other.SceneLight = 0.8 leave AmbientLight at 0.3 and set SceneLight to 0.8. A null other
        /// changes nothing.
        /// </summary>
        public void Apply(StateData other)
        {
            if (other == null)
                return;

            // Merging can point Parent at a different state but can never clear it, because a null
            // Parent in other is skipped.
            Parent = other.Parent ?? Parent;

            Name = other.Name ?? Name;
            Description = other.Description ?? Description;

            IsListable = other.IsListable ?? IsListable;

            VrTeleport = other.VrTeleport ?? VrTeleport;
            VrTeleportSetsOrientation = other.VrTeleportSetsOrientation ?? VrTeleportSetsOrientation;

            ForceTeleport = other.ForceTeleport ?? ForceTeleport;
            EnableCameraTransition = other.EnableCameraTransition ?? EnableCameraTransition;

            CameraTransitionTime = other.CameraTransitionTime ?? CameraTransitionTime;
            StateTransitionTime = other.StateTransitionTime ?? StateTransitionTime;
            ModeTransitionTime = other.ModeTransitionTime ?? ModeTransitionTime;

            ModelState = other.ModelState ?? ModelState;
            CameraTransitionOrder = other.CameraTransitionOrder ?? CameraTransitionOrder;
            CameraTransitionStyle = other.CameraTransitionStyle ?? CameraTransitionStyle;

            VrTeleportPosition = other.VrTeleportPosition ?? VrTeleportPosition;
            VrTeleportRotation = other.VrTeleportRotation ?? VrTeleportRotation;

            ExpandRoot = other.ExpandRoot ?? ExpandRoot;
            // The list reference from other is taken whole; its entries are not merged with this
            // state's list.
            FreeModeRoots = other.FreeModeRoots ?? FreeModeRoots;

            SkyboxAssetKey = other.SkyboxAssetKey ?? SkyboxAssetKey;

            AmbientLight = other.AmbientLight ?? AmbientLight;
            SceneLight = other.SceneLight ?? SceneLight;

            LabelLineColor = other.LabelLineColor ?? LabelLineColor;
            LabelBackgroundColor = other.LabelBackgroundColor ?? LabelBackgroundColor;

            OverlayColor = other.OverlayColor ?? OverlayColor;
            TeleportColor = other.TeleportColor ?? TeleportColor;

            // The target FontSettings is created on demand so other's font values can be merged
            // into it field by field.
            if (other.FontSettings != null)
            {
                if (FontSettings == null)
                {
                    FontSettings = new FontSettings();
                }

                FontSettings.Apply(other.FontSettings);
            }

            // The entry scripts are brought in line with other's list. Each entry in other is
            // matched by Id and merged into this state's entry, and any entry whose Id does not
            // appear in other's list is then removed. An empty but non-null list in other
            // therefore empties this state's list.
            if (other.OnStateEnteredScripts != null)
            {
                // The set is borrowed from a shared pool and returned through Despawn once
                // RemoveAll has finished with it.
                var visited = HashSetPool<Guid>.Instance.Spawn();

                foreach (var data in other.OnStateEnteredScripts)
                {
                    var existing = GetOnStateEnteredScriptActionData(data.Id, true);
                    existing.Apply(data);
                    visited.Add(data.Id);
                }

                // The null-conditional is needed because an empty list in other never triggers
                // creation, so this state's list may still be null here.
                OnStateEnteredScripts?.RemoveAll(script => !visited.Contains(script.Id));
                HashSetPool<Guid>.Instance.Despawn(visited);
            }

            // Uses the same match, merge and remove pass as the entry scripts, applied to the exit
            // scripts.
            if (other.OnStateExitedScripts != null)
            {
                var visited = HashSetPool<Guid>.Instance.Spawn();

                foreach (var data in other.OnStateExitedScripts)
                {
                    var existing = GetOnStateExitedScriptActionData(data.Id, true);
                    existing.Apply(data);
                    visited.Add(data.Id);
                }

                OnStateExitedScripts?.RemoveAll(script => !visited.Contains(script.Id));
                HashSetPool<Guid>.Instance.Despawn(visited);
            }

            // The camera change is created on demand and merged through its own Apply, like
            // FontSettings.
            if (other.CameraChange != null)
            {
                if (CameraChange == null)
                {
                    CameraChange = new CameraChangeData();
                }
                CameraChange.Apply(other.CameraChange);
            }

            // Hit points, scene objects, sounds and tool actions are merged per key. An entry that
            // exists only in this state is kept, because unlike the script lists nothing is
            // removed here.
            if (other.HitPointChanges != null)
            {

                foreach (var hitpoint in other.HitPointChanges)
                {
                    GetHitPointChangeData(hitpoint.Key, true).Apply(hitpoint.Value);
                }
            }

            if (other.SceneObjectChanges != null)
            {
                foreach (var idPair in other.SceneObjectChanges)
                {
                    GetSceneObjectChangeData(idPair.Key, true).Apply(idPair.Value);
                }
            }

            if (other.SoundObjectChanges != null)
            {
                foreach (var idPair in other.SoundObjectChanges)
                {
                    GetSoundObjectChangeData(idPair.Key, true).Apply(idPair.Value);
                }
            }

            if (other.ToolActions != null)
            {
                foreach (var data in other.ToolActions)
                {
                    GetToolActionData(data.Id, true).Apply(data);
                }
            }

            // A non-null list in other replaces the tags with a copy, so later edits to other's
            // list do not reach this state. A null list leaves the current tags in place.
            if (other.Tags != null)
            {
                Tags = new List<string>(other.Tags);
            }
        }

        /// <summary>
        /// Sets every overridable field back to null, including Parent and every collection.
        /// Afterwards each resolver falls through to Defaults. Id and GenerationInfo are left as
        /// they are.
        /// </summary>
        public void Clear()
        {
            Parent = null;

            Name = null;
            Description = null;

            IsListable = null;
            VrTeleport = null;
            VrTeleportSetsOrientation = null;

            ForceTeleport = null;
            EnableCameraTransition = null;

            CameraTransitionTime = null;
            StateTransitionTime = null;
            ModeTransitionTime = null;

            CameraTransitionOrder = null;
            CameraTransitionStyle = null;

            ModelState = null;

            VrTeleportPosition = null;
            VrTeleportRotation = null;

            ExpandRoot = null;
            FreeModeRoots = null;

            SkyboxAssetKey = null;

            AmbientLight = null;
            SceneLight = null;

            LabelLineColor = null;
            LabelBackgroundColor = null;

            OverlayColor = null;
            TeleportColor = null;

            FontSettings = null;

            CameraChange = null;

            HitPointChanges = null;

            SceneObjectChanges = null;

            SoundObjectChanges = null;

            ToolActions = null;

            Tags = null;

            OnStateEnteredScripts = null;
            OnStateExitedScripts = null;
        }

        /// <summary>
        /// Collects hit point ids from the whole ancestor chain. The root state creates a fresh
        /// set, and each level adds its own keys as the recursion unwinds. For example, a parent
        /// with {A, B} and a child with {B, C} give {A, B, C}. Each call builds a new set, so the
        /// caller may modify it.
        /// </summary>
        public HashSet<Pid> GetHitpointIds()
        {
            HashSet<Pid> hitpoints;

            if (Parent != null)
            {
                hitpoints = Parent.GetHitpointIds();
            }
            else
            {
                hitpoints = new HashSet<Pid>();
            }

            if (HitPointChanges != null)
            {
                foreach (var id in HitPointChanges.Keys)
                {
                    hitpoints.Add(id);
                }
            }

            return hitpoints;
        }

        /// <summary>
        /// Unions the sound object keys up the Parent chain in the same way as GetHitpointIds.
        /// </summary>
        public HashSet<Pid> GetSoundObjectIds()
        {
            HashSet<Pid> soundObjects;

            if (Parent != null)
            {
                soundObjects = Parent.GetSoundObjectIds();
            }
            else
            {
                soundObjects = new HashSet<Pid>();
            }

            if (SoundObjectChanges != null)
            {
                foreach (var id in SoundObjectChanges.Keys)
                {
                    soundObjects.Add(id);
                }
            }

            return soundObjects;
        }

        /// <summary>
        /// A List plus a Contains check keeps the ids unique while preserving order, with
        /// ancestors' ids first. Each Contains call is a linear scan, so the cost grows with the
        /// square of the number of tool actions.
        /// </summary>
        public List<Guid> GetToolActionIds()
        {
            List<Guid> toolActions;

            if (Parent != null)
            {
                toolActions = Parent.GetToolActionIds();
            }
            else
            {
                toolActions = new List<Guid>();
            }

            if (ToolActions != null)
            {
                foreach (var toolActionData in ToolActions)
                {
                    if (!toolActions.Contains(toolActionData.Id))
                    {
                        toolActions.Add(toolActionData.Id);
                    }
                }
            }

            return toolActions;
        }

        /// <summary>
        /// Without createMissing, returns null when either the container or the key is absent. With
        /// createMissing, it creates the SortedList if needed and adds a new entry whose Id equals
        /// the key. Apply uses the creating form to merge into entries that may not exist yet.
        /// </summary>
        public HitPointChangeData GetHitPointChangeData(Pid id, bool createMissing = false)
        {
            HitPointChangeData hitpoint = null;

            if (HitPointChanges == null)
            {
                if (createMissing)
                {
                    HitPointChanges = new SortedList<Pid, HitPointChangeData>();
                }
                else
                {
                    return hitpoint;
                }
            }

            // When TryGetValue fails it leaves hitpoint at its default of null, so the
            // non-creating path still returns null.
            if (!HitPointChanges.TryGetValue(id, out hitpoint) && createMissing)
            {
                hitpoint = new HitPointChangeData { Id = id };
                HitPointChanges.Add(id, hitpoint);
            }

            return hitpoint;
        }

        /// <summary>
        /// Follows the same lazy lookup as GetHitPointChangeData, but stores entries in a
        /// Dictionary.
        /// </summary>
        public SceneObjectChangeData GetSceneObjectChangeData(Pid id, bool createMissing = false)
        {
            SceneObjectChangeData scenechange = null;

            if (SceneObjectChanges == null)
            {
                if (createMissing)
                {
                    SceneObjectChanges = new Dictionary<Pid, SceneObjectChangeData>();
                }
                else
                {
                    return scenechange;
                }
            }

            if (!SceneObjectChanges.TryGetValue(id, out scenechange) && createMissing)
            {
                scenechange = new SceneObjectChangeData
                {
                    Id = id
                };
                SceneObjectChanges.Add(id, scenechange);
            }

            return scenechange;
        }

        /// <summary>
        /// Follows the same lazy lookup, for sound objects. The deserializer also calls this with
        /// createMissing to create the upgraded state audio entry.
        /// </summary>
        public SoundObjectData GetSoundObjectChangeData(Pid id, bool createMissing = false)
        {
            SoundObjectData soundObjectData = null;

            if (SoundObjectChanges == null)
            {
                if (createMissing)
                {
                    SoundObjectChanges = new Dictionary<Pid, SoundObjectData>();
                }
                else
                {
                    return soundObjectData;
                }
            }

            if (!SoundObjectChanges.TryGetValue(id, out soundObjectData) && createMissing)
            {
                soundObjectData = new SoundObjectData();
                soundObjectData.Id = id;
                SoundObjectChanges.Add(id, soundObjectData);
            }

            return soundObjectData;
        }

        /// <summary>
        /// Checks only this state's own dictionary; a change defined by an ancestor is not counted.
        /// </summary>
        public bool HasSceneObjectChangeData(Pid id)
        {
            return (SceneObjectChanges != null && SceneObjectChanges.ContainsKey(id));
        }

        /// <summary>
        /// Finds an entry by a linear search on Id, and the first match wins if Ids repeat. With
        /// createMissing, a new ScriptCallSettings is appended at the end, and the caller is
        /// expected to fill it, as Apply does through Apply(data).
        /// </summary>
        public ScriptCallSettings GetOnStateEnteredScriptActionData(Guid id, bool createMissing = false)
        {
            if (OnStateEnteredScripts == null)
            {
                if (createMissing)
                {
                    OnStateEnteredScripts = new List<ScriptCallSettings>();
                }
                else
                {
                    return null;
                }
            }

            ScriptCallSettings actionData = null;

            // A loop is used here instead of a dictionary because the scripts are kept as an
            // ordered list.
            for (int i = 0; i < OnStateEnteredScripts.Count; i++)
            {
                if (OnStateEnteredScripts[i].Id == id)
                {
                    actionData = OnStateEnteredScripts[i];
                    break;
                }
            }

            if (actionData == null && createMissing)
            {
                actionData = new ScriptCallSettings();
                OnStateEnteredScripts.Add(actionData);
            }

            return actionData;
        }

        /// <summary>
        /// Mirrors GetOnStateEnteredScriptActionData for the exit scripts list.
        /// </summary>
        public ScriptCallSettings GetOnStateExitedScriptActionData(Guid id, bool createMissing = false)
        {
            if (OnStateExitedScripts == null)
            {
                if (createMissing)
                {
                    OnStateExitedScripts = new List<ScriptCallSettings>();
                }
                else
                {
                    return null;
                }
            }

            ScriptCallSettings actionData = null;

            for (int i = 0; i < OnStateExitedScripts.Count; i++)
            {
                if (OnStateExitedScripts[i].Id == id)
                {
                    actionData = OnStateExitedScripts[i];
                    break;
                }
            }

            if (actionData == null && createMissing)
            {
                actionData = new ScriptCallSettings();
                OnStateExitedScripts.Add(actionData);
            }

            return actionData;
        }

        /// <summary>
        /// Finds a tool action by a linear search on Id. With createMissing, the appended entry
        /// comes with its MediaSettings and ActionData already allocated, so callers can fill in
        /// their fields without null checks.
        /// </summary>
        public ToolActionData GetToolActionData(Guid id, bool createMissing = false)
        {
            if (ToolActions == null)
            {
                if (createMissing)
                {
                    ToolActions = new List<ToolActionData>();
                }
                else
                {
                    return null;
                }
            }

            ToolActionData toolActionData = null;

            for (int i = 0; i < ToolActions.Count; i++)
            {
                if (ToolActions[i].Id == id)
                {
                    toolActionData = ToolActions[i];
                    break;
                }
            }

            if (toolActionData == null && createMissing)
            {
                toolActionData = new ToolActionData
                {
                    Id = Guid.NewGuid(),
                    IconSettings = new MediaSettings(),
                    ActionData = new ActionData
                    {
                        Id = Guid.NewGuid()
                    }
                };
                ToolActions.Add(toolActionData);
            }

            return toolActionData;
        }

        /// <summary>
        /// Writes and reads a StateData under named keys. Several stored key names differ from the
        /// field names ("ModelControlState", "Position", "Rotation" and "FreeModeRoot"), and write
        /// and read must use the same strings.
        /// </summary>
        public class Serializer : Serializer<StateData>
        {
            /// <summary>
            /// Writes the current layout. The current-version read path consumes these keys in this
            /// same order, so a new field should be written and read at matching positions, with a
            /// version check on the read side.
            /// </summary>
            public override void SerializeConstructor(StateData stateData, ISerializationWriter writer)
            {
                writer.Write("Id", stateData.Id);
                // Parent is written as a full nested StateData, so each state carries its entire
                // ancestor chain in its serialized form.
                writer.Write("Parent", stateData.Parent);

                writer.Write("Name", stateData.Name);
                writer.Write("Description", stateData.Description);

                writer.Write("IsListable", stateData.IsListable);
                
                writer.Write("VrTeleport", stateData.VrTeleport);
                writer.Write("VrTeleportSetsOrientation", stateData.VrTeleportSetsOrientation);

                writer.Write("ForceTeleport", stateData.ForceTeleport);
                writer.Write("EnableCameraTransition", stateData.EnableCameraTransition);

                writer.Write("StateTransitionTime", stateData.StateTransitionTime);
                writer.Write("ModeTransitionTime", stateData.ModeTransitionTime);

                writer.Write("ModelControlState", stateData.ModelState);

                writer.Write("Position", stateData.VrTeleportPosition);
                writer.Write("Rotation", stateData.VrTeleportRotation);

                // An unset ExpandRoot is written as Pid.Empty, and the reader turns Pid.Empty back
                // into null. That round trip keeps "not set" distinct from a real root.
                if (stateData.ExpandRoot.HasValue)
                    writer.Write("ExpandRoot", stateData.ExpandRoot ?? Pid.Empty);
                else
                    writer.Write("ExpandRoot", Pid.Empty);

                writer.Write("FreeModeRoot", stateData.FreeModeRoots);

                writer.Write("SkyboxAssetKey", stateData.SkyboxAssetKey);

                writer.Write("AmbientLight", stateData.AmbientLight);
                writer.Write("SceneLight", stateData.SceneLight);

                writer.Write("LabelLineColor", stateData.LabelLineColor);
                writer.Write("LabelBackgroundColor", stateData.LabelBackgroundColor);

                writer.Write("OverlayColor", stateData.OverlayColor);
                writer.Write("TeleportColor", stateData.TeleportColor);

                writer.Write("FontSettings", stateData.FontSettings);

                writer.Write("CameraChange", stateData.CameraChange);

                writer.Write("HitPointChanges", stateData.HitPointChanges);

                // The Dictionary is copied into a SortedList so entries are written in key order
                // and with the SortedList type that the reader requests.
                SortedList<Pid, SceneObjectChangeData> tempSceneObjectChanges = stateData.SceneObjectChanges != null ? new SortedList<Pid, SceneObjectChangeData>(stateData.SceneObjectChanges) : null;

                writer.Write("SceneObjectChanges", tempSceneObjectChanges);


                writer.Write("SoundObjectChanges", stateData.SoundObjectChanges);
                
                writer.Write("CameraTransitionTime", stateData.CameraTransitionTime);
                
                writer.Write("CameraTransitionOrder", stateData.CameraTransitionOrder);
                writer.Write("CameraTransitionStyle", stateData.CameraTransitionStyle);

                writer.Write("OnStateEnteredScripts", stateData.OnStateEnteredScripts);
                writer.Write("OnStateExitedScripts", stateData.OnStateExitedScripts);

                writer.Write("ToolActions", stateData.ToolActions);

                writer.Write("Tags", stateData.Tags);

                writer.Write("GenerationInfo", stateData.GenerationInfo);
            }

            /// <summary>
            /// The version parameter is the format version stored with the data. Each gate below
            /// reads a key only if files of that version contain it, and fields that a version
            /// lacks stay null and fall back through the resolvers.
            /// </summary>
            public override StateData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var stateData = new StateData();

                // Before version 245, the Id was stored as a bare Guid and is wrapped into a
                // StateId here.
                if (version < 245)
                    stateData.Id = new StateId(reader.Read<Guid>("Id", false));
                else
                    stateData.Id = reader.Read<StateId>("Id", false);

                // Files older than version 159 store no Parent, so Parent stays null.
                if (version >= 159)
                {
                    stateData.Parent = reader.Read<StateData>("Parent", false);
                }

                stateData.Name = reader.Read<string>("Name", false);
                stateData.Description = reader.Read<string>("Description", false);

                stateData.IsListable = reader.Read<bool?>("IsListable", false);
                
                stateData.VrTeleport = reader.Read<bool?>("VrTeleport", false);
                stateData.VrTeleportSetsOrientation = reader.Read<bool?>("VrTeleportSetsOrientation", false);

                // Before version 191 these two flags did not exist, so they stay null.
                if (version >= 191)
                {
                    stateData.ForceTeleport = reader.Read<bool?>("ForceTeleport", false);
                    stateData.EnableCameraTransition = reader.Read<bool?>("EnableCameraTransition", false);
                }

                stateData.StateTransitionTime = reader.Read<float?>("StateTransitionTime", false);
                stateData.ModeTransitionTime = reader.Read<float?>("ModeTransitionTime", false);

                stateData.ModelState = reader.Read<ModelStates?>("ModelControlState", false);

                stateData.VrTeleportPosition = reader.Read<Vector3?>("Position", false);
                stateData.VrTeleportRotation = reader.Read<Quaternion?>("Rotation", false);

                // ExpandRoot is read as a plain Pid and then cleared below if it is Pid.Empty,
                // matching how the writer encodes an unset value.
                stateData.ExpandRoot = reader.Read<Pid>("ExpandRoot", false);

                // Before version 229 only a single root was stored, and it is wrapped into a list
                // with one element.
                if (version < 229)
                {
                    var freeModeRoot = reader.Read<Pid>("FreeModeRoot", false);
                    stateData.FreeModeRoots = new List<Pid> { freeModeRoot };
                }
                else
                {
                    stateData.FreeModeRoots = reader.Read<List<Pid>>("FreeModeRoot", false);
                }

                // Never keep it if it's empty
                if (stateData.ExpandRoot == Pid.Empty)
                {
                    stateData.ExpandRoot = null;
                }

                stateData.SkyboxAssetKey = reader.Read<Guid?>("SkyboxAssetKey", false);

                stateData.AmbientLight = reader.Read<float?>("AmbientLight", false);
                stateData.SceneLight = reader.Read<float?>("SceneLight", false);

                stateData.LabelLineColor = reader.Read<Color?>("LabelLineColor", false);
                stateData.LabelBackgroundColor = reader.Read<Color?>("LabelBackgroundColor", false);

                stateData.OverlayColor = reader.Read<Color?>("OverlayColor", false);
                stateData.TeleportColor = reader.Read<Color?>("TeleportColor", false);

                // Files older than version 159 use a legacy layout. Audio, label text color, hit
                // points and scene objects are each converted into the current structures here,
                // and some obsolete lists are skipped.
                if (version < 159)
                {
                    stateData.CameraChange = reader.Read<CameraChangeData>("CameraChange", false);

                    // The LoopAudio flag becomes a playback mode: true gives Loop and false gives
                    // PlayOnce. A missing flag leaves PlaybackMode unset.
                    var loopAudio = reader.Read<bool?>("LoopAudio", false);

                    MediaSettings mediaSettings = new MediaSettings();
                    if (loopAudio != null)
                        mediaSettings.PlaybackMode = loopAudio.Value
                            ? MediaSettings.PlaybackModes.Loop
                            : MediaSettings.PlaybackModes.PlayOnce;

                    mediaSettings.FileId = reader.Read<Guid?>("AudioAssetKey", false);

                    // A state audio sound object is created only if the file stored an audio key
                    // or a loop flag. Its key comes from the fixed upgrade id, so every upgraded
                    // state uses the same Pid for this entry.
                    if (mediaSettings.FileId != null || mediaSettings.PlaybackMode != null)
                    {
                        var data = stateData.GetSoundObjectChangeData(SoundObjectDataHelper.ConvertIdToPid(SoundObjectDataHelper.StateAudioUpgradeId), true);
                        data.Name = "State Audio";
                        data.MediaSettings = mediaSettings;
                        data.Autoplay = true;
                    }

                    // The old per-state label text color moves into a new FontSettings object.
                    stateData.FontSettings = new FontSettings();
                    stateData.FontSettings.Color = reader.Read<Color?>("LabelTextColor", false);

                    // Empty but non-null lists count as a locally set value for the script
                    // resolvers. These older files have no Parent to inherit from in any case.
                    stateData.OnStateEnteredScripts = new List<ScriptCallSettings>();
                    stateData.OnStateExitedScripts = new List<ScriptCallSettings>();

                    // Each legacy hit point is upgraded and then keyed by its own Id. Because
                    // SortedList.Add is used, two upgraded entries with the same Id would make
                    // this throw an ArgumentException.
                    var oldHitPointChanges = reader.Read<List<LegacyHitPointChangeData>>("HitPointChanges", false);
                    List<HitPointChangeData> hitPointChanges = null;
                    if (oldHitPointChanges != null)
                    {
                        hitPointChanges = new List<HitPointChangeData>();
                        foreach (var data in oldHitPointChanges)
                        {
                            var newChange = HitPointDataHelper.UpgradeHitPointData(data);
                            hitPointChanges.Add(newChange);
                        }
                    }

                    if (hitPointChanges != null)
                    {
                        stateData.HitPointChanges = new SortedList<Pid, HitPointChangeData>();

                        for (int i = 0; i < hitPointChanges.Count; i++)
                        {
                            var hitpoint = hitPointChanges[i];
                            stateData.HitPointChanges.Add(hitpoint.Id, hitpoint);
                        }
                    }

                    // Scene object changes were stored as a list and are keyed by Id here.
                    // Dictionary.Add throws an ArgumentException on a repeated Id.
                    List<SceneObjectChangeData> sceneObjChanges = reader.Read<List<SceneObjectChangeData>>("SceneObjectChanges", false);

                    if (sceneObjChanges != null)
                    {
                        stateData.SceneObjectChanges = new Dictionary<Pid, SceneObjectChangeData>();

                        for (int i = 0; i < sceneObjChanges.Count; i++)
                        {
                            var change = sceneObjChanges[i];
                            stateData.SceneObjectChanges.Add(change.Id, change);
                        }
                    }

                    // These four legacy action lists are read and their results discarded.
                    reader.Read<List<AudioActionData>>("AudioChanges", false);
                    reader.Read<List<ImageActionData>>("ImageChanges", false);
                    reader.Read<List<InfoActionData>>("InfoChanges", false);
                    reader.Read<List<VideoActionData>>("VideoChanges", false);
                }
                else
                {
                    // Versions 159 to 246 stored one MediaSettings on the state itself, and from
                    // version 197 (version > 196) also a MediaSettingsId. Either one produces the
                    // same fixed-key state audio entry as the legacy branch.
                    if (version < 247)
                    {
                        string mediaSettingsId = null;

                        if (version > 196)
                        {
                            mediaSettingsId = reader.Read<string>("MediaSettingsId", false);
                        }
                        var mediaSettings = reader.Read<MediaSettings>("MediaSettings", false);

                        if (!string.IsNullOrEmpty(mediaSettingsId) || mediaSettings != null)
                        {
                            var data = stateData.GetSoundObjectChangeData(SoundObjectDataHelper.ConvertIdToPid(SoundObjectDataHelper.StateAudioUpgradeId), true);
                            data.Name = "State Audio";
                            data.MediaSettingsId = mediaSettingsId;
                            data.MediaSettings = mediaSettings;
                            data.Autoplay = true;
                        }
                    }

                    stateData.FontSettings = reader.Read<FontSettings>("FontSettings", false);

                    stateData.CameraChange = reader.Read<CameraChangeData>("CameraChange", false);

                    // Before version 231, hit point keys were Guids. Each key is converted to a
                    // Pid and each value is upgraded to the current data type.
                    if (version < 231)
                    {
                        var oldVersionPids = reader.Read<SortedList<Guid, LegacyHitPointChangeData>>("HitPointChanges", false);

                        if (oldVersionPids != null)
                        {
                            stateData.HitPointChanges = new SortedList<Pid, HitPointChangeData>();
                            foreach (var kvp in oldVersionPids)
                            {
                                var changeData = HitPointDataHelper.UpgradeHitPointData(kvp.Value);
                                var id = HitPointDataHelper.ConvertIdToPid(kvp.Key);
                                stateData.HitPointChanges.Add(id, changeData);
                            }
                        }
                    }
                    else
                    {
                        stateData.HitPointChanges = reader.Read<SortedList<Pid, HitPointChangeData>>("HitPointChanges", false);
                    }

                    // Scene object changes are stored as a SortedList and converted to a
                    // Dictionary. The null-conditional keeps the field null when the key is
                    // absent.
                    stateData.SceneObjectChanges =
                        reader.Read<SortedList<Pid, SceneObjectChangeData>>("SceneObjectChanges", false)?.ToDictionary(cur => cur.Key, cur => cur.Value);

                    // Files older than version 206 carry an ActionChanges list; it is read here
                    // and then discarded.
                    if (version < 206)
                    {
                        reader.Read<List<ActionData>>("ActionChanges", false);
                    }

                    // Before version 247, the helper is given the partly built state after the
                    // state audio entry, hit points and scene objects above have been filled. From
                    // version 247 the sound objects are stored directly.
                    if (version < 247)
                    {
                        SoundObjectDataHelper.ConvertAllActionsToSoundObjects(stateData);
                    }
                    else
                    {
                        stateData.SoundObjectChanges = reader.Read<Dictionary<Pid, SoundObjectData>>("SoundObjectChanges", false);
                    }
                }

                // Camera transition settings exist from version 158, so version 158 files read
                // them even though they went through the legacy branch above.
                if (version >= 158)
                {
                    stateData.CameraTransitionTime = reader.Read<float?>("CameraTransitionTime", false);
                    stateData.CameraTransitionOrder = reader.Read<CameraTransitionOrders?>("CameraTransitionOrder", false);
                    stateData.CameraTransitionStyle = reader.Read<CameraTransitionStyles?>("CameraTransitionStyle", false);
                }


                ScriptCallSettings onEnteredScriptCallSettings;
                ScriptCallSettings onExitedScriptCallSettings;
                SymbolReference stateEnterSymbol = null;
                SymbolReference stateExitSymbol = null;
                
                // Versions 175 to 245 stored one script symbol each for entering and exiting the
                // state.
                if (version >= 175
                    && version < 246)
                {
                    stateEnterSymbol = reader.Read<SymbolReference>("OnStateEntered", false);
                    stateExitSymbol = reader.Read<SymbolReference>("OnStateExited", false);
                }

                // For versions 175 to 219, each symbol that is present becomes a list holding one
                // call setting whose Script is that symbol.
                if (version >= 175
                    && version < 220)
                {
                    if (stateEnterSymbol != null)
                    {
                        var callSettings = new ScriptCallSettings();
                        callSettings.Script = stateEnterSymbol;
                        stateData.OnStateEnteredScripts = new List<ScriptCallSettings> {callSettings};
                    }

                    if (stateExitSymbol != null)
                    {
                        var callSettings = new ScriptCallSettings();
                        callSettings.Script = stateExitSymbol;
                        stateData.OnStateExitedScripts = new List<ScriptCallSettings> {callSettings};
                    }
                }
                else if (version >= 220
                         && version < 246)
                {
                    // Versions 220 to 245 may also hold full call settings. For example, at
                    // version 230 with no stored settings but a stored entry symbol, new settings
                    // are created with Script set to the symbol. If the stored settings already
                    // have a Script, the symbol is ignored.
                    onEnteredScriptCallSettings = reader.Read<ScriptCallSettings>("OnStateEnteredScriptCallSettings", false);
                    onExitedScriptCallSettings = reader.Read<ScriptCallSettings>("OnStateExitedScriptCallSettings", false);

                    if (onEnteredScriptCallSettings != null || stateEnterSymbol != null)
                    {
                        if (onEnteredScriptCallSettings == null)
                        {
                            onEnteredScriptCallSettings = new ScriptCallSettings();
                        }
                        if (onEnteredScriptCallSettings.Script == null)
                        {
                            onEnteredScriptCallSettings.Script = stateEnterSymbol;
                        }
                        stateData.OnStateEnteredScripts = new List<ScriptCallSettings> {onEnteredScriptCallSettings};

                    }

                    if (onExitedScriptCallSettings != null || stateExitSymbol != null)
                    {
                        if (onExitedScriptCallSettings == null)
                        {
                            onExitedScriptCallSettings = new ScriptCallSettings();
                        }
                        if (onExitedScriptCallSettings.Script == null)
                        {
                            onExitedScriptCallSettings.Script = stateExitSymbol;
                        }
                        stateData.OnStateExitedScripts = new List<ScriptCallSettings> {onExitedScriptCallSettings};
                    }
                }

                // From version 246 the script lists are stored directly, so the single-entry
                // upgrades above do not run for these files.
                if (version >= 246)
                {
                    stateData.OnStateEnteredScripts = reader.Read<List<ScriptCallSettings>>("OnStateEnteredScripts", false);
                    stateData.OnStateExitedScripts = reader.Read<List<ScriptCallSettings>>("OnStateExitedScripts", false);
                }

                // Tool actions exist from version 178, Tags from 189 and GenerationInfo from 203.
                // Older files leave these fields null.
                if (version >= 178)
                {
                    stateData.ToolActions = reader.Read<List<ToolActionData>>("ToolActions", false);
                }

                if (version >= 189)
                {
                    stateData.Tags = reader.Read<List<string>>("Tags", false);
                }

                if (version >= 203)
                {
                    stateData.GenerationInfo = reader.Read<string>("GenerationInfo", false);
                }

                return stateData;
            }
        }

        /// <summary>
        /// Base for resolving one setting through the Parent chain. A subclass supplies
        /// TryGetLocal, which reads the field from a single state, and GetDefault, which returns
        /// the matching Defaults entry. GetStateValue combines the two.
        /// </summary>
        public abstract class StateDataResolver<T>
        {
            // return true if the state has its own value
            // return false if the state does not have its own value
            // in either case, the value is assigned in value
            // in both cases result is valid
            protected abstract bool TryGetLocal(StateData data, out T value);
            protected abstract T GetDefault();

            // returns true if the state has the value
            // returns false if the state does not have the value
            public bool GetStateValue(StateData data, out T value)
            {
                // The state's own value wins, and the lookup stops here without visiting
                // ancestors.
                if (TryGetLocal(data, out value))
                {
                    return true;
                }

                // The lookup recurses into the parent, so the value comes from the nearest
                // ancestor that sets it, or from the default at the top of the chain. For example,
                // if the grandparent sets AmbientLight to 0.2 and the parent and child leave it
                // null, the child resolves to 0.2. If no state sets it, the result is the default
                // of 0.5.
                if (data?.Parent != null)
                {
                    GetStateValue(data.Parent, out value);
                    return true;
                }

                // This point is reached when data is null, or when it has no local value and no
                // Parent.
                value = GetDefault();
                return false;
            }
        }

        public class NameResolver : StateDataResolver<string>
        {
            protected override string GetDefault()
            {
                return Defaults.Name;
            }

            /// <summary>
            /// On a miss the default is written into value anyway, so the out parameter is always
            /// assigned, as the base contract requires. Every resolver below follows this pattern.
            /// </summary>
            protected override bool TryGetLocal(StateData data, out string value)
            {
                if (data != null && data.Name != null)
                {
                    value = data.Name;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class DescriptionResolver : StateDataResolver<string>
        {
            protected override string GetDefault()
            {
                return Defaults.Description;
            }

            protected override bool TryGetLocal(StateData data, out string value)
            {
                if (data != null && data.Description != null)
                {
                    value = data.Description;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class IsListableResolver : StateDataResolver<bool>
        {
            protected override bool GetDefault()
            {
                return Defaults.IsListable;
            }

            /// <summary>
            /// The nullable is unboxed with a cast only after the null check, so the cast cannot
            /// throw.
            /// </summary>
            protected override bool TryGetLocal(StateData data, out bool value)
            {
                if (data != null && data.IsListable != null)
                {
                    value = (bool) data.IsListable;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class VrTeleportResolver : StateDataResolver<bool>
        {
            protected override bool GetDefault()
            {
                return Defaults.VrTeleport;
            }

            protected override bool TryGetLocal(StateData data, out bool value)
            {
                if (data != null && data.VrTeleport != null)
                {
                    value = (bool) data.VrTeleport;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class VrTeleportSetsOrientationResolver : StateDataResolver<bool>
        {
            protected override bool GetDefault()
            {
                return Defaults.VrTeleportSetsOrientation;
            }

            protected override bool TryGetLocal(StateData data, out bool value)
            {
                if (data != null && data.VrTeleportSetsOrientation != null)
                {
                    value = (bool) data.VrTeleportSetsOrientation;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class ForceTeleportResolver : StateDataResolver<bool>
        {
            protected override bool GetDefault()
            {
                return Defaults.ForceTeleport;
            }

            protected override bool TryGetLocal(StateData data, out bool value)
            {
                if (data != null && data.ForceTeleport != null)
                {
                    value = (bool) data.ForceTeleport;
                    return true;
                }

                value = GetDefault();
                return false;
            }
        }

        public class EnableCameraTransitionResolver : StateDataResolver<bool>
        {
            protected override bool GetDefault()
            {
                return Defaults.EnableCameraTransition;
            }

            protected override bool TryGetLocal(StateData data, out bool value)
            {
                if (data != null && data.EnableCameraTransition != null)
                {
                    value = (bool) data.EnableCameraTransition;
                    return true;
                }

                value = GetDefault();
                return false;
            }
        }
        
        public class CameraTransitionTimeResolver : StateDataResolver<float>
        {
            protected override float GetDefault()
            {
                return Defaults.CameraTransitionTime;
            }

            protected override bool TryGetLocal(StateData data, out float value)
            {
                if (data != null && data.CameraTransitionTime != null)
                {
                    value = (float) data.CameraTransitionTime;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class StateTransitionTimeResolver : StateDataResolver<float>
        {
            protected override float GetDefault()
            {
                return Defaults.StateTransitionTime;
            }

            protected override bool TryGetLocal(StateData data, out float value)
            {
                if (data != null && data.StateTransitionTime != null)
                {
                    value = (float) data.StateTransitionTime;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class ModeTransitionTimeResolver : StateDataResolver<float>
        {
            protected override float GetDefault()
            {
                return Defaults.ModeTransitionTime;
            }

            protected override bool TryGetLocal(StateData data, out float value)
            {
                if (data != null && data.ModeTransitionTime != null)
                {
                    value = (float) data.ModeTransitionTime;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class CameraTransitionOrderResolver : StateDataResolver<CameraTransitionOrders>
        {
            protected override CameraTransitionOrders GetDefault()
            {
                return Defaults.CameraTransitionOrder;
            }

            protected override bool TryGetLocal(StateData data, out CameraTransitionOrders value)
            {
                if (data != null && data.CameraTransitionOrder != null)
                {
                    value = (CameraTransitionOrders) data.CameraTransitionOrder;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class CameraTransitionStyleResolver : StateDataResolver<CameraTransitionStyles>
        {
            protected override CameraTransitionStyles GetDefault()
            {
                return Defaults.CameraTransitionStyle;
            }

            protected override bool TryGetLocal(StateData data, out CameraTransitionStyles value)
            {
                if (data != null && data.CameraTransitionStyle != null)
                {
                    value = (CameraTransitionStyles) data.CameraTransitionStyle;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class ModelStateResolver : StateDataResolver<ModelStates>
        {
            protected override ModelStates GetDefault()
            {
                return Defaults.ModelState;
            }

            protected override bool TryGetLocal(StateData data, out ModelStates value)
            {
                if (data != null && data.ModelState != null)
                {
                    value = (ModelStates) data.ModelState;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class VrTeleportPositionResolver : StateDataResolver<Vector3>
        {
            protected override Vector3 GetDefault()
            {
                return Defaults.VrTeleportPosition;
            }

            protected override bool TryGetLocal(StateData data, out Vector3 value)
            {
                if (data != null && data.VrTeleportPosition != null)
                {
                    value = (Vector3)data.VrTeleportPosition;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class VrTeleportRotationResolver : StateDataResolver<Quaternion>
        {
            protected override Quaternion GetDefault()
            {
                return Defaults.VrTeleportRotation;
            }

            protected override bool TryGetLocal(StateData data, out Quaternion value)
            {
                if (data != null && data.VrTeleportRotation != null)
                {
                    value = (Quaternion)data.VrTeleportRotation;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        /// <summary>
        /// Because the deserializer turns a stored Pid.Empty into null, an empty root in loaded
        /// data inherits from the parent. A Pid.Empty assigned in code, however, counts as a local
        /// value.
        /// </summary>
        public class ExpandRootResolver : StateDataResolver<Pid>
        {
            protected override Pid GetDefault()
            {
                return Defaults.ExpandRoot;
            }

            protected override bool TryGetLocal(StateData data, out Pid value)
            {
                if (data != null && data.ExpandRoot != null)
                {
                    value = (Pid)data.ExpandRoot;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class FreeModeRootResolver : StateDataResolver<List<Pid>>
        {
            protected override List<Pid> GetDefault()
            {
                return Defaults.FreeModeRoots;
            }

            /// <summary>
            /// The state's own list instance is returned, not a copy. An empty but non-null list
            /// counts as set, so it stops inheritance from the parent.
            /// </summary>
            protected override bool TryGetLocal(StateData data, out List<Pid> value)
            {
                if (data?.FreeModeRoots != null)
                {
                    value = data.FreeModeRoots;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        /// <summary>
        /// A state with no skybox key anywhere in its chain resolves to Guid.Empty.
        /// </summary>
        public class SkyboxAssetKeyResolver : StateDataResolver<Guid>
        {
            protected override Guid GetDefault()
            {
                return Defaults.SkyboxAssetKey;
            }

            protected override bool TryGetLocal(StateData data, out Guid value)
            {
                if (data != null && data.SkyboxAssetKey != null)
                {
                    value = (Guid)data.SkyboxAssetKey;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class AmbientLightResolver : StateDataResolver<float>
        {
            protected override float GetDefault()
            {
                return Defaults.AmbientLight;
            }

            protected override bool TryGetLocal(StateData data, out float value)
            {
                if (data != null && data.AmbientLight != null)
                {
                    value = (float)data.AmbientLight;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class SceneLightResolver : StateDataResolver<float>
        {
            protected override float GetDefault()
            {
                return Defaults.SceneLight;
            }

            protected override bool TryGetLocal(StateData data, out float value)
            {
                if (data != null && data.SceneLight != null)
                {
                    value = (float)data.SceneLight;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class LabelLineColorResolver : StateDataResolver<Color>
        {
            protected override Color GetDefault()
            {
                return Defaults.LabelLineColor;
            }

            protected override bool TryGetLocal(StateData data, out Color value)
            {
                if (data != null && data.LabelLineColor != null)
                {
                    value = (Color)data.LabelLineColor;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class LabelBackgroundColorResolver : StateDataResolver<Color>
        {
            protected override Color GetDefault()
            {
                return Defaults.LabelBackgroundColor;
            }

            protected override bool TryGetLocal(StateData data, out Color value)
            {
                if (data != null && data.LabelBackgroundColor != null)
                {
                    value = (Color)data.LabelBackgroundColor;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class OverlayColorResolver : StateDataResolver<Color>
        {
            protected override Color GetDefault()
            {
                return Defaults.OverlayColor;
            }

            protected override bool TryGetLocal(StateData data, out Color value)
            {
                if (data != null && data.OverlayColor != null)
                {
                    value = (Color)data.OverlayColor;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }

        public class TeleportColorResolver : StateDataResolver<Color>
        {
            protected override Color GetDefault()
            {
                return Defaults.TeleportColor;
            }

            protected override bool TryGetLocal(StateData data, out Color value)
            {
                if (data != null && data.TeleportColor != null)
                {
                    value = (Color)data.TeleportColor;
                    return true;
                }
                
                value = GetDefault();
                return false;
            }
        }
        
        public class OnStateEnteredResolver : StateDataResolver<List<ScriptCallSettings>>
        {
            protected override List<ScriptCallSettings> GetDefault()
            {
                return Defaults.OnStateEnteredScripts;
            }

            /// <summary>
            /// The state's own list is returned whenever it exists, even when empty, so an empty
            /// list blocks the parent's scripts. A miss yields the single shared Defaults list.
            /// </summary>
            protected override bool TryGetLocal(StateData data, out List<ScriptCallSettings> value)
            {
                if (data?.OnStateEnteredScripts != null)
                {
                    value = data.OnStateEnteredScripts;

                    return true;
                }

                value = GetDefault();
                return false;
            }
        }
        
        public class OnStateExitedResolver : StateDataResolver<List<ScriptCallSettings>>
        {
            protected override List<ScriptCallSettings> GetDefault()
            {
                return Defaults.OnStateExitedScripts;
            }

            /// <summary>
            /// Follows the same rule for the exit scripts: an existing list, even an empty one,
            /// overrides the parent's list.
            /// </summary>
            protected override bool TryGetLocal(StateData data, out List<ScriptCallSettings> value)
            {
                if (data?.OnStateExitedScripts != null)
                {
                    value = data.OnStateExitedScripts;

                    return true;
                }

                value = GetDefault();
                return false;
            }
        }
    }
}
