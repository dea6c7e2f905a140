/*
 * Stores per-role overrides that hide or show parts of the player UI, loads them with
 * version-specific fixes, and decides whether one UI key is visible. Each role has its own table
 * from string keys to visibility, and a lookup falls back from the exact key to its category's All
 * key, then the global All key, then one flag for all UI, and finally to visible. Keys must come
 * from UiKeys, because category resolution goes through a switch over those constants and throws
 * for any other string. The key lists, the category switch and the All-key switch must be kept in
 * step by hand.
 */
using ModestTree.Util;
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Every field may be null, and null means "not set": the resolver then falls through to the
    /// next rule instead of treating it as hidden.
    /// </summary>
    public class HidePlayerUiData
    {
        /// <summary>
        /// When null, the resolver uses Defaults.IsSinglePlayerSameAsPresenter (true); data loaded
        /// from before Version223 with no value is set to false instead.
        /// </summary>
        public bool? IsSinglePlayerSameAsPresenter;
        /// <summary>
        /// Last stored fallback, checked after the role's table; it also covers roles that get no
        /// table, such as None and Uninitialized.
        /// </summary>
        public bool? AllUiVisibility;
        /// <summary>
        /// Keys may be a single item key, a category All key or the global UiKeys.All; a role whose
        /// table is null skips straight to AllUiVisibility.
        /// </summary>
        public Dictionary<string, bool> PresenterUiVisibilityPairs;
        public Dictionary<string, bool> ObserverUiVisibilityPairs;
        public Dictionary<string, bool> SinglePlayerUiVisibilityPairs;

        /// <summary>
        /// The string names passed to Write are the stored field names, and DeserializeConstructor
        /// must read them back under exactly the same names.
        /// </summary>
        public class Serializer : SerializerSimple<HidePlayerUiData>
        {
            public override void SerializeConstructor(HidePlayerUiData value, ISerializationWriter writer)
            {
                writer.Write("IsSinglePlayerSameAsPresenter", value.IsSinglePlayerSameAsPresenter);
                writer.Write("AllUiVisibility", value.AllUiVisibility);
                writer.Write("PresenterUiVisibilityPairs", value.PresenterUiVisibilityPairs);
                writer.Write("ObserverUiVisibilityPairs", value.ObserverUiVisibilityPairs);
                writer.Write("SinglePlayerUiVisibilityPairs", value.SinglePlayerUiVisibilityPairs);
            }

            public override HidePlayerUiData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var data = new HidePlayerUiData();

                // Read before the other fields so the version check below can tell an absent value
                // (null) from a stored one.
                data.IsSinglePlayerSameAsPresenter = reader.Read<bool?>("IsSinglePlayerSameAsPresenter");

                // Default to False for old data
                if (version < SerializationVersions.Version223_SinglePlayerCanHidePresenterUi &&
                    !data.IsSinglePlayerSameAsPresenter.HasValue)
                {
                    // So old data keeps a separate SinglePlayer table; newer data with the flag
                    // unset is left null and resolves to true later.
                    data.IsSinglePlayerSameAsPresenter = false;
                }

                data.AllUiVisibility = reader.Read<bool?>("AllUiVisibility");
                data.PresenterUiVisibilityPairs = reader.Read<Dictionary<string, bool>>("PresenterUiVisibilityPairs");
                data.ObserverUiVisibilityPairs = reader.Read<Dictionary<string, bool>>("ObserverUiVisibilityPairs");
                data.SinglePlayerUiVisibilityPairs = reader.Read<Dictionary<string, bool>>("SinglePlayerUiVisibilityPairs");

                // For old data. Remove the deprecated interact tool key if it's there.
                // Otherwise, this will be automatically set when the view is hidden.
                if (version < SerializationVersions.Version216_RemoveInteractToolVisibility)
                {
                    // The null-conditional calls are needed because any of the three tables may be
                    // missing from the stored data.
                    data.PresenterUiVisibilityPairs?.Remove(UiKeys.Deprecated.InteractTool);
                    data.ObserverUiVisibilityPairs?.Remove(UiKeys.Deprecated.InteractTool);
                    data.SinglePlayerUiVisibilityPairs?.Remove(UiKeys.Deprecated.InteractTool);
                }

                return data;
            }
        }

        public static class Resolver
        {
            // DO NOT modify unless you know what you are doing!
            // Changing this will cause older data to be resolved improperly.
            public static bool ResolveVisibility(
                HidePlayerUiData sourceData,
                string uiKey,
                UserState userState)
            {
                // No data means nothing is hidden.
                if (sourceData == null)
                    return true;

                // Stays null for None and Uninitialized, so for them every dictionary step is
                // skipped and only AllUiVisibility or the final true applies.
                Dictionary<string, bool> uiDictionary = null;

                // A solo user reads the Presenter table when the flag is true, or unset with the
                // default true; only when it is false does the SinglePlayer table apply.
                if (userState == UserState.Presenter ||
                    (userState == UserState.SinglePlayer && sourceData.IsSinglePlayerSameAsPresenter.GetValueOrDefault(Defaults.IsSinglePlayerSameAsPresenter)))
                {
                    uiDictionary = sourceData.PresenterUiVisibilityPairs;
                }
                else if (userState == UserState.Observer)
                {
                    uiDictionary = sourceData.ObserverUiVisibilityPairs;
                }
                else if(userState == UserState.SinglePlayer)
                {
                    uiDictionary = sourceData.SinglePlayerUiVisibilityPairs;
                }

                // Example: an Observer table { "Tools.All": false, "Tools.Draw": true } makes
                // Tools.Draw visible here, while Tools.Grab is missing and falls to the category
                // step below, resolving hidden.
                if (uiDictionary != null && uiDictionary.TryGetValue(uiKey, out bool uiVisibility))
                    return uiVisibility;

                // ResolveCategoryFromUiKey throws for an unknown key, so only keys from UiKeys may
                // be passed in. The global All key maps to None, for which no category key exists.
                if (uiDictionary != null && TryGetCategoryAllKey(ResolveCategoryFromUiKey(uiKey), out string categoryKey) &&
                    uiDictionary.TryGetValue(categoryKey, out bool categoryAllVisibility))
                    return categoryAllVisibility;

                // The global key is tried only after the category key, so a category entry
                // overrides a global All entry in the same table.
                if (uiDictionary != null &&
                    uiDictionary.TryGetValue(UiKeys.All, out bool allCategoriesVisibility))
                    return allCategoriesVisibility;

                // Reached when no table was chosen or the table holds none of the three keys.
                if (sourceData.AllUiVisibility.HasValue)
                    return sourceData.AllUiVisibility.Value;

                // Nothing in the data says to hide this key, so it is shown.
                return true;
            }

            /// <summary>
            /// True when at least one key in the category resolves visible; category All keys are
            /// not checked on their own, only as fallbacks.
            /// </summary>
            public static bool ResolveAnyVisibleInCategory(
                HidePlayerUiData data,
                UiCategories category,
                UserState userState)
            {
                // The category's All key is not in these lists, so it is only ever consulted
                // inside ResolveVisibility as a fallback.
                IReadOnlyList<string> allUiKeys = null;
                // Only the four listed categories set allUiKeys; for any other, allUiKeys stays
                // null.
                switch (category)
                {
                    case UiCategories.RootLevel:
                        allUiKeys = UiKeys.RootLevel.AllUiKeys;
                        break;
                    case UiCategories.MainMenu:
                        allUiKeys = UiKeys.MainMenu.AllUiKeys;
                        break;
                    case UiCategories.Tools:
                        allUiKeys = UiKeys.Tools.AllUiKeys;
                        break;
                    case UiCategories.Settings:
                        allUiKeys = UiKeys.Settings.AllUiKeys;
                        break;
                }

                // Returns at the first visible key; example: a table holding only "Tools.All":
                // false with no per-tool entries makes every tool resolve hidden, so the result is
                // false.
                foreach (string uiKey in allUiKeys)
                {
                    if (ResolveVisibility(data, uiKey, userState))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// None is the only category without a case, so it yields false with a null key;
            /// callers use the bool rather than the out value.
            /// </summary>
            public static bool TryGetCategoryAllKey(UiCategories category, out string categoryAllKey)
            {
                switch (category)
                {
                    case UiCategories.RootLevel:
                        categoryAllKey = UiKeys.RootLevel.All;
                        return true;
                    case UiCategories.MainMenu:
                        categoryAllKey = UiKeys.MainMenu.All;
                        return true;
                    case UiCategories.Tools:
                        categoryAllKey = UiKeys.Tools.All;
                        return true;
                    case UiCategories.Settings:
                        categoryAllKey = UiKeys.Settings.All;
                        return true;
                }

                categoryAllKey = null;
                return false;
            }

            /// <summary>
            /// Throws for a category with no All key, such as None.
            /// </summary>
            public static string GetCategoryAllKey(UiCategories category)
            {
                // Same lookup as TryGetCategoryAllKey, for callers that treat a missing key as an
                // error.
                if (TryGetCategoryAllKey(category, out string categoryKey))
                    return categoryKey;

                throw new System.InvalidOperationException($"Did not find key for category '{category}'");
            }

            /// <summary>
            /// Every constant in UiKeys needs a case here or resolving it throws; the deprecated
            /// interact key has none.
            /// </summary>
            public static UiCategories ResolveCategoryFromUiKey(string uiKey)
            {
                // Matching is on the exact string values of the constants and is case-sensitive,
                // so a key spelled differently from its constant reaches the default case.
                switch (uiKey)
                {
                    case UiKeys.RootLevel.All:
                    case UiKeys.RootLevel.StateList:
                        return UiCategories.RootLevel;

                    case UiKeys.MainMenu.All:
                    case UiKeys.MainMenu.StateDetails:
                    case UiKeys.MainMenu.PartsList:
                    case UiKeys.MainMenu.Modes:
                    case UiKeys.MainMenu.AR:
                        return UiCategories.MainMenu;

                    case UiKeys.Tools.All:
                    case UiKeys.Tools.Xray:
                    case UiKeys.Tools.Visiblity:
                    case UiKeys.Tools.Grab:
                    case UiKeys.Tools.Color:
                    case UiKeys.Tools.ClearEffects:
                    case UiKeys.Tools.Draw:
                    case UiKeys.Tools.Glow:
                    case UiKeys.Tools.Beacon:
                    case UiKeys.Tools.LaserPointer:
                    case UiKeys.Tools.Screenshot:
                    case UiKeys.Tools.GroupTeleport:
                    case UiKeys.Tools.Highlight:
                        return UiCategories.Tools;

                    case UiKeys.Settings.All:
                    case UiKeys.Settings.Lessons:
                    case UiKeys.Settings.Multiplayer:
                    case UiKeys.Settings.InvitePlayer:
                    case UiKeys.Settings.CameraSettings:
                    case UiKeys.Settings.VoiceSettings:
                        return UiCategories.Settings;

                    // Mapping the global key to None makes TryGetCategoryAllKey fail, so
                    // resolution moves straight on to the global All lookup.
                    case UiKeys.All:
                        return UiCategories.None;

                    default:
                        throw new System.NotImplementedException($"Did not find category for key '{uiKey}'");
                }
            }
        }

        public static class UiKeys
        {
            /// <summary>
            /// The global key has no category prefix, which keeps it distinct from the per-category
            /// "X.All" keys.
            /// </summary>
            public const string All = "All";

            public static class RootLevel
            {
                public const string All = "RootLevel.All";
                public const string StateList = "RootLevel.StateList";

                /// <summary>
                /// Lists only the individual keys of the category, not its All key; a new key must
                /// go both here and in ResolveCategoryFromUiKey.
                /// </summary>
                public static IReadOnlyList<string> AllUiKeys = new List<string>
                {
                    StateList,
                };
            }

            public static class MainMenu
            {
                public const string All = "MainMenu.All";
                public const string StateDetails = "MainMenu.StateDetails";
                public const string PartsList = "MainMenu.PartsList";
                public const string Modes = "MainMenu.Modes";
                public const string AR = "MainMenu.AR";

                /// <summary>
                /// Excludes MainMenu.All, matching the RootLevel rule; a new menu key must also get
                /// a case in ResolveCategoryFromUiKey.
                /// </summary>
                public static IReadOnlyList<string> AllUiKeys = new List<string>
                {
                    StateDetails,
                    PartsList,
                    Modes,
                    AR
                };
            }

            public static class Tools
            {
                public const string All = "Tools.All";
                public const string Xray = "Tools.Xray";
                /// <summary>
                /// The constant name is spelled Visiblity, but the stored string is
                /// "Tools.Visibility"; the string is what persisted data must match.
                /// </summary>
                public const string Visiblity = "Tools.Visibility";
                public const string Grab = "Tools.Grab";
                public const string Color = "Tools.Color";
                public const string ClearEffects = "Tools.ClearEffects";
                public const string Draw = "Tools.Draw";
                public const string Glow = "Tools.Glow";
                public const string Beacon = "Tools.Beacon";
                public const string LaserPointer = "Tools.LaserPointer";
                public const string Screenshot = "Tools.Screenshot";
                public const string GroupTeleport = "Tools.GroupTeleport";
                public const string Highlight = "Tools.Highlight";

                /// <summary>
                /// Excludes Tools.All; order here decides only which key
                /// ResolveAnyVisibleInCategory checks first.
                /// </summary>
                public static IReadOnlyList<string> AllUiKeys = new List<string>
                {
                    Xray,
                    Visiblity,
                    Grab,
                    Color,
                    ClearEffects,
                    Draw,
                    Glow,
                    Beacon,
                    LaserPointer,
                    Screenshot,
                    GroupTeleport,
                    Highlight,
                };
            }

            public static class Settings
            {
                public const string All = "Settings.All";
                public const string Lessons = "Settings.Lessons";
                public const string Multiplayer = "Settings.Multiplayer";
                public const string InvitePlayer = "Settings.InvitePlayer";
                public const string CameraSettings = "Settings.CameraSettings";
                public const string VoiceSettings = "Settings.VoiceSettings";

                /// <summary>
                /// Excludes Settings.All; each entry must also appear under the Settings cases of
                /// ResolveCategoryFromUiKey.
                /// </summary>
                public static IReadOnlyList<string> AllUiKeys = new List<string>
                {
                    Lessons,
                    Multiplayer,
                    InvitePlayer,
                    CameraSettings,
                    VoiceSettings,
                };
            }

            public static class Deprecated
            {
                /// <summary>
                /// Kept only so that old data can remove this key while loading.
                /// </summary>
                public const string InteractTool = "Tools.Interact";
            }
        }

        public static class Defaults
        {
            public const bool DefaultUiVisibility = true;
            /// <summary>
            /// Used when IsSinglePlayerSameAsPresenter is unset, so solo users share the Presenter
            /// table.
            /// </summary>
            public const bool IsSinglePlayerSameAsPresenter = true;
        }

        /// <summary>
        /// None is the category of the global All key only; TryGetCategoryAllKey and
        /// ResolveAnyVisibleInCategory have no case for it.
        /// </summary>
        public enum UiCategories
        {
            None,
            RootLevel,
            MainMenu,
            Tools,
            Settings
        }

        /// <summary>
        /// Only Presenter, Observer and SinglePlayer select a visibility table in
        /// ResolveVisibility; None and Uninitialized get none.
        /// </summary>
        public enum UserState
        {
            None,
            Presenter,
            Observer,
            SinglePlayer,
            Uninitialized,

            // The same users under the names the newer visibility controller uses
            Attendee = Observer,
            /// <summary>
            /// Attendee and NotConnected share the values of Observer and SinglePlayer, so
            /// comparisons in the resolver treat them as those roles.
            /// </summary>
            NotConnected = SinglePlayer,
        }
    }
}
