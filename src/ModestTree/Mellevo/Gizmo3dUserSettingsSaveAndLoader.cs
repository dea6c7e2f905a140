/*
 * Lazily supplies a single Gizmo3dUserSettings instance and writes it back on Dispose. The first
 * read of Model tries the XML string stored in PlayerPrefs under a fixed key. If that string is
 * missing, empty or fails to deserialize, Model builds a default set instead. Dispose saves only
 * when Model has been read at least once, so an untouched loader leaves the stored value as it
 * was.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class Gizmo3dUserSettingsSaveAndLoader : IDisposable
    {
        readonly SerializationManager _serializationManager;
        /// <summary>
        /// Stays null until the first Model access, and Dispose relies on that to skip saving.
        /// </summary>
        Gizmo3dUserSettings _model;

        const string PlayerPrefsLocalKey = "GizmoHandlerModel";

        public Gizmo3dUserSettingsSaveAndLoader(SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        public Gizmo3dUserSettings Model
        {
            get
            {
                if (_model == null)
                {
                    // TryLoadFromPlayerPrefs returns null instead of throwing, which lets this
                    // fall through to the defaults below.
                    _model = TryLoadFromPlayerPrefs();

                    if (_model == null)
                    {
                        Log.Info("Unable to load gizmo 3d settings from player prefs, using default instead");
                        _model = LoadDefault();
                    }

                    Assert.IsNotNull(_model);
                }

                return _model;
            }
        }

        Gizmo3dUserSettings LoadDefault()
        {
            // AngleSnap and AngleSnapValue are not set here, so they keep their initial reactive
            // values of false and 0. The 5.0 clamp does not apply to that 0.
            return new Gizmo3dUserSettings()
            {
                Mode = Gizmo3dModes.Translate,
                MoveSpace = Gizmo3dSpaces.Global,
                RotateSpace = Gizmo3dSpaces.Global,
                RotateCenterType = Gizmo3dRotateCenterTypes.Pivot,
                ScaleUniformly = true,
            };
        }

        Gizmo3dUserSettings TryLoadFromPlayerPrefs()
        {
            try
            {
                // A null fallback combined with the IsNullOrEmpty check treats a missing key and a
                // stored empty string the same way, as nothing saved.
                var playerPrefXml = PlayerPrefs.GetString(PlayerPrefsLocalKey, null);

                if (String.IsNullOrEmpty(playerPrefXml))
                {
                    return null;
                }

                // Note: No remap type necc here because we know this is final version
                return _serializationManager.DeserializeFromXml<Gizmo3dUserSettings>(playerPrefXml, null);
            }
            catch (Exception e)
            {
                // Any exception, such as malformed XML, is logged as a warning and turned into
                // null, so Model falls back to the defaults instead of failing.
                Log.WarnException("Failure when loading Gizmo3dUserSettings player settings from player prefs!", e);
                return null;
            }
        }

        public void Dispose()
        {
            if (_model != null)
            {
                // Serializes the whole model to XML text under the same key that
                // TryLoadFromPlayerPrefs reads, overwriting any earlier value.
                PlayerPrefs.SetString(
                    PlayerPrefsLocalKey, _serializationManager.SerializeToXml("Gizmo3dUserSettings", _model, null, null).ToString());
            }
        }
    }
}
