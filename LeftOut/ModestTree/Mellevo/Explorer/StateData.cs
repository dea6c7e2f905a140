/*
 * Holds one explorer state as a layer of optional settings, where null means this layer does not
 * set the value. Apply merges a later layer onto an earlier one field by field: non-null values
 * win, and list entries are matched by Id so that per-item changes merge rather than replace.
 * GetPosition and GetRotation fill in an unset transform by walking up ParentStateData links. The
 * nested Serializer writes and reads the persisted fields by key. Defaults and DefaultStateData
 * supply a fully populated baseline that has no change lists.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ModestTree.Util;
    using UnityEngine;

    [Serializable]
    public class StateData
    {
        /// <summary>
        /// Gives each nullable scalar its Defaults value, so a merge that starts from these values
        /// has no unset scalar left. The change lists stay null and Id stays Guid.Empty. The
        /// reference is readonly but the fields are public, so applying anything onto this instance
        /// itself changes the baseline for every reader.
        /// </summary>
        public static readonly StateData DefaultStateData = new StateData
        {
            Name = Defaults.Name,
            Description = Defaults.Description,

            IsGroup = Defaults.IsGroup,
            LoopAudio = Defaults.LoopAudio,
            IsListable = Defaults.IsListable,
            VrTeleport = Defaults.VrTeleport,
            VrTeleportSetsOrientation = Defaults.VrTeleportSetsOrientation,

            StateTransitionTime = Defaults.StateTransitionTime,
            ModeTransitionTime = Defaults.ModeTransitionTime,

            ModelState = Defaults.ModelState,
            Position = Defaults.Position,
            Rotation = Defaults.Rotation,
            ExpandRoot = Defaults.ExpandRoot,
            FreeModeRoot = Defaults.FreeModeRoot,

            SkyboxAssetKey = Defaults.SkyboxAssetKey,
            AudioAssetKey = Defaults.AudioAssetKey,

            SceneLight = Defaults.SceneLight,
            AmbientLight = Defaults.AmbientLight,

            FogDensity = Defaults.FogDensity,
            ShowFog = Defaults.ShowFog,
            FogColor = Defaults.FogColor,

            LabelLineColor = Defaults.LabelLineColor,
            LabelTextColor = Defaults.LabelTextColor,
            LabelBackgroundColor = Defaults.LabelBackgroundColor,

            OverlayColor = Defaults.OverlayColor,
            TeleportColor = Defaults.TeleportColor,

            CameraChange = new CameraChangeData
            {
                Position = CameraChangeData.Defaults.Position,
                Rotation = CameraChangeData.Defaults.Rotation,
                FocusDistance = 1f,
            },
        };

        /// <summary>
        /// Apply never copies Id, so a state keeps its own identity when another state is merged
        /// into it.
        /// </summary>
        public Guid Id;
        public Guid? ParentStateId;

        public string Name;
        public string Description;
        /// <summary>
        /// ParentStateData is the in-memory link that GetPosition and GetRotation follow, whereas
        /// ParentStateId is the persisted form. The Serializer writes only the Guid.
        /// </summary>
        public StateData ParentStateData;

        /// <summary>
        /// The settings below are nullable. Null leaves the value to an earlier layer, and because
        /// Apply uses ??, a merge can set a value but can never clear one back to null.
        /// </summary>
        public bool? IsGroup;

        public bool? LoopAudio;
        public bool? IsListable;
        public bool? VrTeleport;
        public bool? VrTeleportSetsOrientation;

        public float? StateTransitionTime;
        public float? ModeTransitionTime;

        public ModelStates? ModelState;
        public Vector3? Position;
        public Quaternion? Rotation;
        public Pid? ExpandRoot;
        public Pid? FreeModeRoot;

        public Guid? SkyboxAssetKey;
        public Guid? AudioAssetKey;

        public float? AmbientLight;
        public float? SceneLight;

        public float? FogDensity;
        public bool? ShowFog;
        public Color? FogColor;

        public Color? LabelTextColor;
        public Color? LabelLineColor;
        public Color? LabelBackgroundColor;

        public Color? OverlayColor;
        public Color? TeleportColor;

        /// <summary>
        /// CameraChange is a reference that Apply merges into instead of replacing, and it is
        /// created on demand when the incoming state has one.
        /// </summary>
        public CameraChangeData CameraChange;

        /// <summary>
        /// Each of these lists is keyed by its entries' Id, and the Get…ChangeData methods create
        /// them lazily.
        /// </summary>
        public List<HitPointChangeData> HitPointChanges;
        public List<SceneObjectChangeData> SceneObjectChanges;

        public List<AudioActionData> AudioChanges;
        public List<ImageActionData> ImageChanges;
        public List<InfoActionData> InfoChanges;
        public List<VideoActionData> VideoChanges;

        /// <summary>
        /// Uses this state's Position if set, otherwise recurses into the parent. Example: the
        /// child is unset and its parent has (1,2,3), so the result is (1,2,3); if no ancestor sets
        /// it, the result is Vector3.zero. Recursion stops only at a state with no ParentStateData,
        /// so the parent chain must not loop.
        /// </summary>
        public Vector3 GetPosition()
        {
            if (Position.HasValue)
            {
                return Position.Value;
            }

            if (ParentStateData != null)
            {
                return ParentStateData.GetPosition();
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Resolves the rotation the same way as GetPosition, falling back to Quaternion.identity
        /// when no state in the chain sets it.
        /// </summary>
        public Quaternion GetRotation()
        {
            if (Rotation.HasValue)
            {
                return Rotation.Value;
            }

            if (ParentStateData != null)
            {
                return ParentStateData.GetRotation();
            }

            return Quaternion.identity;
        }

        /// <summary>
        /// Overlays other onto this state. Example: this.Name is "A" and other.Name is null, so
        /// Name stays "A"; other.FogDensity is 0.02, so FogDensity becomes 0.02. Lists merge per
        /// entry, and entries found only in this state are kept.
        /// </summary>
        public void Apply(StateData other)
        {
            ParentStateId = other.ParentStateId ?? ParentStateId;
            // The parent is copied by reference, so afterwards both states point at the same
            // parent object.
            ParentStateData = other.ParentStateData ?? ParentStateData;

            Name = other.Name ?? Name;
            Description = other.Description ?? Description;

            IsGroup = other.IsGroup ?? IsGroup;

            LoopAudio = other.LoopAudio ?? LoopAudio;
            IsListable = other.IsListable ?? IsListable;
            VrTeleport = other.VrTeleport ?? VrTeleport;
            VrTeleportSetsOrientation = other.VrTeleportSetsOrientation ?? VrTeleportSetsOrientation;

            StateTransitionTime = other.StateTransitionTime ?? StateTransitionTime;
            ModeTransitionTime = other.ModeTransitionTime ?? ModeTransitionTime;

            ModelState = other.ModelState ?? ModelState;
            Position = other.Position ?? Position;
            Rotation = other.Rotation ?? Rotation;
            ExpandRoot = other.ExpandRoot ?? ExpandRoot;
            FreeModeRoot = other.FreeModeRoot ?? FreeModeRoot;

            SkyboxAssetKey = other.SkyboxAssetKey ?? SkyboxAssetKey;
            AudioAssetKey = other.AudioAssetKey ?? AudioAssetKey;

            AmbientLight = other.AmbientLight ?? AmbientLight;
            SceneLight = other.SceneLight ?? SceneLight;

            FogDensity = other.FogDensity ?? FogDensity;
            ShowFog = other.ShowFog ?? ShowFog;
            FogColor = other.FogColor ?? FogColor;

            LabelTextColor = other.LabelTextColor ?? LabelTextColor;
            LabelLineColor = other.LabelLineColor ?? LabelLineColor;
            LabelBackgroundColor = other.LabelBackgroundColor ?? LabelBackgroundColor;

            OverlayColor = other.OverlayColor ?? OverlayColor;
            TeleportColor = other.TeleportColor ?? TeleportColor;

            // When other has no CameraChange, this state's camera data is left untouched.
            // Otherwise an empty target is created first so that the nested Apply has something to
            // merge into.
            if (other.CameraChange != null)
            {
                if (CameraChange == null)
                {
                    CameraChange = new CameraChangeData();
                }

                CameraChange.Apply(other.CameraChange);
            }

            // Each incoming entry is found or created by Id and then merged. Two incoming entries
            // with the same Id merge into one entry, in list order.
            if (other.HitPointChanges != null)
            {
                foreach (var change in other.HitPointChanges)
                {
                    GetHitPointChangeData(change.Id, true).Apply(change);
                }
            }

            if (other.SceneObjectChanges != null)
            {
                foreach (var change in other.SceneObjectChanges)
                {
                    GetSceneObjectChangeData(change.Id, true).Apply(change);
                }
            }

            if (other.AudioChanges != null)
            {
                foreach (var change in other.AudioChanges)
                {
                    GetAudioChangeData(change.Id, true).Apply(change);
                }
            }

            if (other.ImageChanges != null)
            {
                foreach (var change in other.ImageChanges)
                {
                    GetImageChangeData(change.Id, true).Apply(change);
                }
            }

            if (other.InfoChanges != null)
            {
                foreach (var change in other.InfoChanges)
                {
                    GetInfoChangeData(change.Id, true).Apply(change);
                }
            }

            if (other.VideoChanges != null)
            {
                foreach (var change in other.VideoChanges)
                {
                    GetVideoChangeData(change.Id, true).Apply(change);
                }
            }
        }

        /// <summary>
        /// Returns the first entry whose Id matches, in a linear search. If none matches, it
        /// returns null, or it appends a new entry carrying that Id when createMissing is set. Even
        /// a lookup with createMissing false replaces a null list with an empty one, so
        /// HitPointChanges is no longer null afterwards.
        /// </summary>
        public HitPointChangeData GetHitPointChangeData(Guid id, bool createMissing)
        {
            if (HitPointChanges == null)
            {
                HitPointChanges = new List<HitPointChangeData>();
            }

            var result = HitPointChanges.FirstOrDefault(x => x.Id == id);

            if (result == null && createMissing)
            {
                result = new HitPointChangeData();
                result.Id = id;
                HitPointChanges.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Follows the same pattern, but keyed by Pid, so Pid's == operator decides whether an
        /// entry matches.
        /// </summary>
        public SceneObjectChangeData GetSceneObjectChangeData(Pid id, bool createMissing)
        {
            if (SceneObjectChanges == null)
            {
                SceneObjectChanges = new List<SceneObjectChangeData>();
            }

            var result = SceneObjectChanges.FirstOrDefault(x => x.Id == id);

            if (result == null && createMissing)
            {
                result = new SceneObjectChangeData();
                result.Id = id;
                SceneObjectChanges.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Follows the same lookup-or-create pattern, for audio entries keyed by Guid.
        /// </summary>
        public AudioActionData GetAudioChangeData(Guid id, bool createMissing)
        {
            if (AudioChanges == null)
            {
                AudioChanges = new List<AudioActionData>();
            }

            var result = AudioChanges.FirstOrDefault(x => x.Id == id);

            if (result == null && createMissing)
            {
                result = new AudioActionData();
                result.Id = id;
                AudioChanges.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Follows the same lookup-or-create pattern, for image entries.
        /// </summary>
        public ImageActionData GetImageChangeData(Guid id, bool createMissing)
        {
            if (ImageChanges == null)
            {
                ImageChanges = new List<ImageActionData>();
            }

            var result = ImageChanges.FirstOrDefault(x => x.Id == id);

            if (result == null && createMissing)
            {
                result = new ImageActionData();
                result.Id = id;
                ImageChanges.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Follows the same lookup-or-create pattern, for info entries.
        /// </summary>
        public InfoActionData GetInfoChangeData(Guid id, bool createMissing)
        {
            if (InfoChanges == null)
            {
                InfoChanges = new List<InfoActionData>();
            }

            var result = InfoChanges.FirstOrDefault(x => x.Id == id);

            if (result == null && createMissing)
            {
                result = new InfoActionData();
                result.Id = id;
                InfoChanges.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Follows the same lookup-or-create pattern, for video entries.
        /// </summary>
        public VideoActionData GetVideoChangeData(Guid id, bool createMissing)
        {
            if (VideoChanges == null)
            {
                VideoChanges = new List<VideoActionData>();
            }

            var result = VideoChanges.FirstOrDefault(x => x.Id == id);

            if (result == null && createMissing)
            {
                result = new VideoActionData();
                result.Id = id;
                VideoChanges.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Writes and reads fields by string key, so the writer and the reader must use the same
        /// key for each field. A C# field name can change without touching these keys.
        /// </summary>
        public class Serializer : Serializer<StateData>
        {
            public override void SerializeConstructor(
                StateData stateData, ISerializationWriter writer)
            {
                writer.Write("Id", stateData.Id);

                writer.Write("ParentStateId", stateData.ParentStateId);

                writer.Write("Name", stateData.Name);
                writer.Write("Description", stateData.Description);

                writer.Write("IsGroup", stateData.IsGroup);

                writer.Write("LoopAudio", stateData.LoopAudio);
                writer.Write("IsListable", stateData.IsListable);
                writer.Write("VrTeleport", stateData.VrTeleport);
                writer.Write("VrTeleportSetsOrientation", stateData.VrTeleportSetsOrientation);

                writer.Write("StateTransitionTime", stateData.StateTransitionTime);
                writer.Write("ModeTransitionTime", stateData.ModeTransitionTime);

                // ModelState is stored under the key "ModelControlState", and
                // DeserializeConstructor reads that same key.
                writer.Write("ModelControlState", stateData.ModelState);
                writer.Write("Position", stateData.Position);
                writer.Write("Rotation", stateData.Rotation);

                // An unset ExpandRoot is written as Pid.Empty. Because the reader maps Pid.Empty
                // back to null, a root that really is Pid.Empty comes back as unset.
                if (stateData.ExpandRoot.HasValue)
                {
                    writer.Write("ExpandRoot", stateData.ExpandRoot.Value);
                }
                else
                {
                    writer.Write("ExpandRoot", Pid.Empty);
                }

                if (stateData.FreeModeRoot.HasValue)
                {
                    writer.Write("FreeModeRoot", stateData.FreeModeRoot.Value);
                }
                else
                {
                    writer.Write("FreeModeRoot", Pid.Empty);
                }

                writer.Write("SkyboxAssetKey", stateData.SkyboxAssetKey);
                writer.Write("AudioAssetKey", stateData.AudioAssetKey);

                writer.Write("AmbientLight", stateData.AmbientLight);
                writer.Write("SceneLight", stateData.SceneLight);

                writer.Write("FogDensity", stateData.FogDensity);
                writer.Write("ShowFog", stateData.ShowFog);
                writer.Write("FogColor", stateData.FogColor);

                writer.Write("LabelTextColor", stateData.LabelTextColor);
                writer.Write("LabelLineColor", stateData.LabelLineColor);
                writer.Write("LabelBackgroundColor", stateData.LabelBackgroundColor);

                writer.Write("OverlayColor", stateData.OverlayColor);
                writer.Write("TeleportColor", stateData.TeleportColor);

                writer.Write("CameraChange", stateData.CameraChange);

                writer.Write("HitPointChanges", stateData.HitPointChanges);
                writer.Write("SceneObjectChanges", stateData.SceneObjectChanges);

                writer.Write("AudioChanges", stateData.AudioChanges);
                writer.Write("ImageChanges", stateData.ImageChanges);
                writer.Write("InfoChanges", stateData.InfoChanges);
                writer.Write("VideoChanges", stateData.VideoChanges);
            }

            /// <summary>
            /// Rebuilds a state from its keys. ParentStateData is not stored, so it stays null
            /// after reading, and GetPosition and GetRotation see no parent until it is linked.
            /// </summary>
            public override StateData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                var result = new StateData();
                result.Id = reader.Read<Guid>("Id", false);

                result.ParentStateId = reader.Read<Guid?>("ParentStateId", false);

                result.Name = reader.Read<string>("Name", false);
                result.Description = reader.Read<string>("Description", false);

                result.IsGroup = reader.Read<bool?>("IsGroup", false);

                result.LoopAudio = reader.Read<bool?>("LoopAudio", false);
                result.IsListable = reader.Read<bool?>("IsListable", false);
                result.VrTeleport = reader.Read<bool?>("VrTeleport", false);
                result.VrTeleportSetsOrientation = reader.Read<bool?>(
                    "VrTeleportSetsOrientation", false);

                result.StateTransitionTime = reader.Read<float?>("StateTransitionTime", false);
                result.ModeTransitionTime = reader.Read<float?>("ModeTransitionTime", false);

                result.ModelState = reader.Read<ModelStates?>("ModelControlState", false);
                result.Position = reader.Read<Vector3?>("Position", false);
                result.Rotation = reader.Read<Quaternion?>("Rotation", false);
                // The roots are read as plain Pid, matching the writer, which always writes a Pid
                // even when the field is unset.
                result.ExpandRoot = reader.Read<Pid>("ExpandRoot", false);
                result.FreeModeRoot = reader.Read<Pid>("FreeModeRoot", false);

                // Turns the Pid.Empty placeholder back into null so that a merge treats the field
                // as unset.
                if (result.ExpandRoot == Pid.Empty)
                {
                    result.ExpandRoot = null;
                }

                if (result.FreeModeRoot == Pid.Empty)
                {
                    result.FreeModeRoot = null;
                }

                result.SkyboxAssetKey = reader.Read<Guid?>("SkyboxAssetKey", false);
                result.AudioAssetKey = reader.Read<Guid?>("AudioAssetKey", false);

                result.SceneLight = reader.Read<float?>("SceneLight", false);
                result.AmbientLight = reader.Read<float?>("AmbientLight", false);

                result.FogDensity = reader.Read<float?>("FogDensity", false);
                result.ShowFog = reader.Read<bool?>("ShowFog", false);
                result.FogColor = reader.Read<Color?>("FogColor", false);

                result.LabelTextColor = reader.Read<Color?>("LabelTextColor", false);
                result.LabelLineColor = reader.Read<Color?>("LabelLineColor", false);
                result.LabelBackgroundColor = reader.Read<Color?>("LabelBackgroundColor", false);

                result.OverlayColor = reader.Read<Color?>("OverlayColor", false);
                result.TeleportColor = reader.Read<Color?>("TeleportColor", false);

                // CameraChange and the change lists may come back null. Apply and the
                // Get…ChangeData methods handle null here.
                result.CameraChange = reader.Read<CameraChangeData>("CameraChange", false);

                result.HitPointChanges = reader.Read<List<HitPointChangeData>>("HitPointChanges", false);
                result.SceneObjectChanges = reader.Read<List<SceneObjectChangeData>>("SceneObjectChanges", false);

                result.AudioChanges = reader.Read<List<AudioActionData>>("AudioChanges", false);
                result.ImageChanges = reader.Read<List<ImageActionData>>("ImageChanges", false);
                result.InfoChanges = reader.Read<List<InfoActionData>>("InfoChanges", false);
                result.VideoChanges = reader.Read<List<VideoActionData>>("VideoChanges", false);

                return result;
            }
        }

        /// <summary>
        /// Custom is the first member, so default(ModelStates) is Custom, while the baseline in
        /// Defaults.ModelState is None.
        /// </summary>
        public enum ModelStates
        {
            Custom,
            Animation,
            Expand,
            None,
        }

        /// <summary>
        /// The label and overlay colors are taken from the HitPointChangeData and
        /// SceneObjectChangeData defaults, so the state-level baseline matches the item-level one.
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

            public const float StateTransitionTime = 1f;
            public const float ModeTransitionTime = 1f;

            public const float AmbientLight = 0.5f;
            public const float SceneLight = 0.5f;

            public const float FogDensity = 0.01f;
            public const bool ShowFog = false;

            public static readonly Guid ParentStateId = Guid.Empty;
            public static readonly ModelStates ModelState = ModelStates.None;
            public static readonly Vector3 Position = Vector3.zero;
            public static readonly Quaternion Rotation = Quaternion.identity;
            public static readonly Pid ExpandRoot = Pid.Empty;
            public static readonly Pid FreeModeRoot = Pid.Empty;
            public static readonly Guid SkyboxAssetKey = Guid.Empty;
            public static readonly Guid AudioAssetKey = Guid.Empty;
            public static readonly Color FogColor = new Color32(209, 229, 227, 255);
            public static readonly Color LabelLineColor = HitPointChangeData.Defaults.LineColor;
            public static readonly Color LabelTextColor = HitPointChangeData.Defaults.TextColor;
            public static readonly Color LabelBackgroundColor = HitPointChangeData.Defaults.BackgroundColor;
            public static readonly Color OverlayColor = SceneObjectChangeData.Defaults.OverlayColor;
            public static readonly Color TeleportColor = Color.yellow;
        }
    }
}
