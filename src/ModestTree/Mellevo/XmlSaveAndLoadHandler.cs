/*
 * Loads and saves one object as XML through an IXmlSource, using SerializationManager under a
 * fixed root name, with a TextAsset as fallback. LoadAsync first yields the source's load
 * enumerator, then yields one object. That object is the deserialized value, or the fallback when
 * the source returns nothing, when the version differs and the skip flag is set, or when reading
 * throws. SaveAsync serializes at once and returns the source's save enumerator. Factory supplies
 * the runtime arguments, and the container injects SerializationManager.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class XmlSaveAndLoadHandler
    {
        readonly SerializationManager _serializationManager;
        readonly IXmlSource _xmlSource;
        readonly string _rootName;
        readonly TextAsset _fallback;
        readonly bool _skipLoadWhenVersionChanges;

        public XmlSaveAndLoadHandler(
            string rootName, IXmlSource xmlSource, TextAsset fallback, SerializationManager serializationManager, bool skipLoadWhenVersionChanges)
        {
            _serializationManager = serializationManager;
            _xmlSource = xmlSource;
            _rootName = rootName;
            _fallback = fallback;
            _skipLoadWhenVersionChanges = skipLoadWhenVersionChanges;
        }

        public IEnumerator ClearSavedDataAsync()
        {
            return _xmlSource.ClearSavedDataAsync();
        }

        public object LoadFallback()
        {
            // The fallback text is deserialized afresh on each call; LoadAsync reaches it on every
            // failure path.
            return _serializationManager.DeserializeFromXml(_fallback.text, null);
        }

        public IEnumerator LoadAsync()
        {
            var xmlStr = _xmlSource.TryLoadXmlAsync();
            // The caller's runner is expected to step xmlStr to completion before resuming, so
            // Current then holds the loaded XML text.
            yield return xmlStr;

            // Null or empty text is treated as no saved data.
            if (string.IsNullOrEmpty(xmlStr.Current))
            {
                // Just load the backup file
                Log.Warn("Failed to load xml with root '{0}', using fallback instead", _rootName);
                yield return LoadFallback();
                // Ends here so the fallback is the only object yielded.
                yield break;
            }

            object obj = null;

            try
            {
                var reader = _serializationManager.CreateXmlReader(xmlStr.Current);

                try
                {
                    // With the flag set, saved data written under any other SerializationVersion
                    // is ignored and obj stays null, which leads to the fallback below.
                    if (_skipLoadWhenVersionChanges)
                    {
                        // The loaded version needs to be the current version in order to load it
                        // Otherwise we just call the fallback (which we assume will have everything updated)
                        if (reader.Version == SerializationVersion.Value)
                        {
                            obj = reader.ReadXml();

                            // This can happen if the xml didn't exist or something
                            Assert.IsNotNull(obj);
                        }
                        else
                        {
                            Log.Warn("Serialization version changed - falling back on previous version to be really safe");
                        }
                    }
                    else
                    {
                        obj = reader.ReadXml();
                        // This can happen if the xml didn't exist or something
                        Assert.IsNotNull(obj);
                    }
                }
                finally
                {
                    // The reader is despawned even when the version check or ReadXml throws.
                    reader.Despawn();
                }
            }
            catch (SerializationException e)
            {
                // Both catch blocks leave obj null, so any failure while reading falls through to
                // the fallback rather than ending the enumerator.
                Log.WarnException("Serialization error while loading xml with root '{0}', using fallback intead!".Fmt(_rootName), e);
                obj = null;
            }
            catch (System.Exception e)
            {
                Log.WarnException("Unknown error while loading xml with root '{0}', using fallback intead!".Fmt(_rootName), e);
                obj = null;
            }

            // obj is also null after a version mismatch, so a skipped version, a read error and a
            // null read all end in the fallback.
            if (obj == null)
            {
                yield return LoadFallback();
            }
            else
            {
                yield return obj;
            }
        }

        public IEnumerator SaveAsync(object value)
        {
            // Serialization runs synchronously here; only the write through the source is deferred
            // to the returned enumerator.
            XElement doc = _serializationManager.SerializeToXml(
                _rootName, value);

            var xmlStr = doc.ToString();

            return _xmlSource.SaveXmlAsync(xmlStr);
        }

        /// <summary>
        /// The generic parameters follow the constructor order without SerializationManager, which
        /// the container supplies: root name, source, fallback asset, then the
        /// skip-on-version-change flag.
        /// </summary>
        public class Factory : PlaceholderFactory<string, IXmlSource, TextAsset, bool, XmlSaveAndLoadHandler>
        {
        }
    }
}
