/*
 * Keeps a plugin's settings as one in-memory XML tree, rooted at a PipelinePlugin element with
 * AssemblyName, InstallerName and Settings children, and writes that tree back to disk. Load reads
 * the file at a path and records that path's folder as the plugin directory; it falls back to an
 * empty tree when the file is absent or cannot be read. The properties and the settings accessors
 * read and edit children of that single tree in place, so every change made through them goes out
 * with the next Save. Settings values are stored as written and expanded for environment variables
 * only when handed back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The serialized configuration of a <see cref="PipelinePlugin"/>.
    /// </summary>
    public class PipelinePluginConfiguration
    {
        readonly XElement _root;
        readonly XElement _assemblyName;
        readonly XElement _installerName;
        readonly XElement _settings;

        readonly string _savePath;
        readonly string _pluginDirectory;

        public string SavePath
        {
            get { return _savePath; }
        }

        public string PluginDirectory
        {
            get { return _pluginDirectory; }
        }

        public string AssemblyName
        {
            get { return _assemblyName.Value; }
            set { _assemblyName.Value = value; }
        }

        public string InstallerName
        {
            get { return _installerName.Value; }
            set { _installerName.Value = value; }
        }

        public Type InstallerType { get; set; }
        public bool IsIgnored { get; set; }
        public Action<DiContainer> BindingCallback { get; set; }

        public PipelinePluginConfiguration(string pluginDirectory, string savePath)
        {
            _pluginDirectory = pluginDirectory;
            _assemblyName = new XElement("AssemblyName");
            _installerName = new XElement("InstallerName");
            _settings = new XElement("Settings");
            // The three children are held in fields and also attached to _root, so edits made
            // through the fields are part of what Save serializes.
            _root = new XElement("PipelinePlugin", _assemblyName, _installerName, _settings);
            _savePath = savePath;
        }

        private PipelinePluginConfiguration(XElement root, string pluginDirectory, string savePath)
        {
            _pluginDirectory = pluginDirectory;
            // Because createMissing is true, absent children are added to the loaded tree (the
            // name elements with empty text, Settings empty) and these calls never throw.
            _assemblyName = GetElement(root, "AssemblyName", true, "");
            _installerName = GetElement(root, "InstallerName", true, "");
            _settings = GetElement(root, "Settings", true, null);
            _root = root;
            _savePath = savePath;
        }

        /// <summary>
        /// Returns the named child; if it is absent and createMissing is set, a new child is added
        /// to elem, holding missingDefault when that is non-null. Throws SerializationException
        /// only when the child is absent and createMissing is false.
        /// </summary>
        public static XElement GetElement(XElement elem, string name, bool createMissing,
            object missingDefault)
        {
            XElement childElem = elem.Element(name);

            if (childElem == null && createMissing)
            {
                childElem = new XElement(name);

                if (missingDefault != null)
                    childElem.SetValue(missingDefault);

                elem.Add(childElem);
            }

            if (childElem == null)
                throw new SerializationException("Unable to find element with name '" + name + "'");

            return childElem;
        }

        public IEnumerable<string> GetKeys()
        {
            return _settings.Elements().Select(cur => cur.Name.LocalName);
        }

        public string ExpandEnvironmentVariables(string value)
        {
            // Null, empty or whitespace-only input is returned unchanged; otherwise %NAME%
            // references are replaced, e.g. "%TEMP%\out" becomes the temp folder path followed by
            // \out.
            if (!String.IsNullOrWhiteSpace(value))
                value = Environment.ExpandEnvironmentVariables(value);

            return value;
        }

        public string GetValue(string name, string defaultValue)
        {
            string strValue;
            XElement valueElem = _settings.Element(name);

            // The cast returns the element's text content.
            if (valueElem != null)
            {
                strValue = (string)valueElem;
            }
            else
            {
                // A missing key is added to Settings with the default, so the next Save persists
                // it; the stored default stays unexpanded while the returned value is expanded.
                strValue = defaultValue;
                _settings.Add(new XElement(name, defaultValue));
            }

            return ExpandEnvironmentVariables(strValue);
        }

        public string SetValue(string name, string newValue)
        {
            XElement valueElem = _settings.Element(name);

            if (valueElem != null)
                valueElem.Value = newValue;
            else
                _settings.Add(new XElement(name, newValue));

            // Only the raw newValue is stored; the caller gets the expanded form.
            return ExpandEnvironmentVariables(newValue);
        }

        /// <summary>
        /// Retrieves a sequence of keyvalue pairs from a list of items in our
        /// configuration. We assume that underneath the settings element, there is a group of items,
        /// where each item has a child element containing a key-value pair.
        /// </summary>
        /// <param name="groupName">
        /// Parent group of the list items. If the name is null, we'll look for the
        /// list directly under the settings element.
        /// </param>
        /// <param name="itemName">Name of the elements in the group to search.</param>
        /// <param name="keyName">Name of the child element containing the key name.</param>
        /// <param name="valueName">Name of the child element containing the value.</param>
        /// <returns>
        /// A sequence of key-value pairs. The value has been expanded
        /// for any environment variables that might be present.
        /// </returns>
        public IEnumerable<KeyValuePair<string, string>> GetKeyList(string groupName, string itemName,
            string keyName, string valueName)
        {
            var parent = _settings;

            if (groupName != null)
                parent = _settings.Element(groupName);

            // A named group that does not exist yields an empty sequence rather than failing. The
            // body runs lazily, only as the result is enumerated.
            if (parent == null)
                yield break;

            foreach (XElement curElem in parent.Elements(itemName))
            {
                // Each item must contain both the key and the value child; an item lacking either
                // makes enumeration throw at that item.
                string key = curElem.Element(keyName).Value;
                string value = ExpandEnvironmentVariables(curElem.Element(valueName).Value);
                yield return new KeyValuePair<string, string>(key, value);
            }
        }

        public static PipelinePluginConfiguration Load(string path)
        {
            // This folder becomes PluginDirectory whichever branch below is taken.
            string rootDir = Path.GetDirectoryName(path);

            if (!File.Exists(path))
            {
                Log.Warn("plugin configuration not found at \"" + path + "\"");
                // A missing file gives an empty configuration still bound to the same path, so a
                // later Save creates the file there.
                return new PipelinePluginConfiguration(rootDir, path);
            }

            try
            {
                Log.Info("loading plugin configuration from \"" + path + "\"");
                return new PipelinePluginConfiguration(XDocument.Load(path).Root, rootDir, path);
            }
            catch (Exception e)
            {
                // Any read or parse failure is logged and replaced by an empty configuration with
                // the same save path, so a later Save writes over the unreadable file.
                Log.WarnException("failed to load plugin configuration", e);
                return new PipelinePluginConfiguration(rootDir, path);
            }
        }

        public void Save()
        {
            try
            {
                Log.Info("saving plugin configuration to \"" + _savePath + "\"");
                // The target folder is created first so saving to a new location works; all errors
                // are logged and not rethrown, so callers get no failure signal.
                Directory.CreateDirectory(Path.GetDirectoryName(_savePath));
                new XDocument(_root).Save(_savePath);
            }

            catch (Exception exception)
            {
                Log.WarnException("failed to save pipeline settings", exception);
            }
        }
    }
}
