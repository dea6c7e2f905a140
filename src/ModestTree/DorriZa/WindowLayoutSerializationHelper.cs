/*
 * Loads the dock layout once from a PlayerPrefs string and saves it back there as XML later. If no
 * saved string exists, or it fails to parse, loading tries an XML resource and then a root node
 * built by the caller. The value returned by DeserializeFromXml is thrown away, so loading relies
 * on the deserializer filling the injected DockRoot, as DockRootSerializer does. A failed load of
 * the saved string blocks every later Save, so that save is not overwritten.
 */
using System;
using System.Diagnostics;
using ModestTree.Util;

namespace ModestTree.DorriZa
{
    public class WindowLayoutSerializationHelper
    {
        const string ResetLayoutOnFailureEditorPrefsKey = "ResetLayoutOnFailure";

        readonly DockRoot _dockRoot;
        readonly SerializationManager _serializationManager;

        bool _hasLoaded;
        /// <summary>
        /// Set only when the saved PlayerPrefs layout fails to parse, and checked by Save.
        /// </summary>
        bool _loadFailed;

        public WindowLayoutSerializationHelper(
            SerializationManager serializationManager,
            DockRoot dockRoot)
        {
            _dockRoot = dockRoot;
            _serializationManager = serializationManager;
        }

        public void TryLoadWithFallback(
            string playerPrefsKey, string defaultResourcePath, Func<DockNode> fallback)
        {
            // Loading can happen only once per instance, and a second call fails this assertion.
            Assert.That(!_hasLoaded);
            _hasLoaded = true;

            // Set to false to prevent clearing layout .. this is for testing the default layout each time without
            // any changes to layout
            const bool ResetLayoutOnFailure = true;

            var timer = new Stopwatch();
            timer.Start();

            // A missing key returns the null default. An empty string is handled the same way, and
            // both lead to the fallback chain.
            var savedLayout = UnityEngine.PlayerPrefs.GetString(playerPrefsKey, null);

            if (string.IsNullOrEmpty(savedLayout))
            {
                Log.Warn("Could not find saved window layout - using fallback instead");

                // The resource path is tried first, and the fallback delegate runs only when the
                // path is empty or the resource is missing. Parse errors in the resource are not
                // caught here.
                if (!TryLoadFromResourcePath(defaultResourcePath))
                {
                    _dockRoot.RootNode = fallback();
                }

                return;
            }

            try
            {
                _serializationManager.DeserializeFromXml<DockRoot>(savedLayout);
            }
            catch (Exception e)
            {
                Log.WarnException("Failed to load the window layout!  Attemping fallback...", e);

                if (ResetLayoutOnFailure)
                {
                    // Clearing the stored string sends the next startup straight to the fallback
                    // chain instead of failing on the same data again.
                    UnityEngine.PlayerPrefs.SetString(playerPrefsKey, null);
                }

                // Don't allow saving on fail because we don't want to overwrite our save
                _loadFailed = true;

                // The same resource-then-delegate chain as the missing-layout case runs, and the
                // failed flag stays set whatever the fallback produces.
                if (!TryLoadFromResourcePath(defaultResourcePath))
                {
                    _dockRoot.RootNode = fallback();
                }

                return;
            }

            // Only the successful path logs timing, since both fallback paths return early.
            Log.Info("Successfully loaded window layout, took {0:0.00} seconds", timer.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Returns false only for an empty path or a missing TextAsset. When a resource exists but
        /// cannot be deserialized, the exception reaches the caller.
        /// </summary>
        bool TryLoadFromResourcePath(string resourcePath)
        {
            if (string.IsNullOrEmpty(resourcePath))
            {
                return false;
            }

            var res = UnityEngine.Resources.Load<UnityEngine.TextAsset>(resourcePath);

            if (res == null)
            {
                return false;
            }

            _serializationManager.DeserializeFromXml<DockRoot>(res.text);
            return true;
        }

        public string SerializeLayout()
        {
            var timer = new Stopwatch();
            timer.Start();

            var result = _serializationManager.SerializeToXml(
                "WindowLayout", _dockRoot, null).ToString();
            Log.Info("Successfully serialized window layout, took {0:0.00} seconds", timer.Elapsed.TotalSeconds);

            return result;
        }

        public void Save(string playerPrefsKey)
        {
            // After a failed load, Save does nothing for the rest of this object's life, even if
            // the layout has been changed since.
            if (_loadFailed)
            {
                return;
            }

            try
            {
                // SerializeLayout runs before SetString. If it throws, the error is logged and the
                // stored value is left unchanged.
                UnityEngine.PlayerPrefs.SetString(playerPrefsKey, SerializeLayout());
            }
            catch (Exception e)
            {
                Log.ErrorException("Failed to save the window layout!", e);
            }
        }
    }
}
