/*
 * Hands out material variants. Each distinct base material and property set maps to one cached
 * Material, built once by copying the base and applying shader, keywords and values. Two
 * dictionaries index the same entries: by key for lookups, and by material for the use count that
 * UseMaterial and ReturnMaterial change. UnloadUnusedMaterials drops entries whose count is zero.
 * Materials the cache made are destroyed when dropped or on Dispose, but a base material returned
 * unchanged is not. It also picks emission override materials from optional scene settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using ModestTree;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    public class MaterialCache : IDisposable
    {
        public struct CacheKey
        {
            public Material SharedMaterial;
            public Shader Shader;
            /// <summary>
            /// The list is sorted by name, so two lists with the same entries line up index by
            /// index in the comparer.
            /// </summary>
            public SortedList<string, object> Properties;
        }

        private class ReferenceInfo
        {
            public CacheKey Key;
            public Material Value;
            /// <summary>
            /// Starts at 0 and is not raised by GetPalette; only UseMaterial raises it.
            /// </summary>
            public int Count;
        }

        private class CacheComparer : IEqualityComparer<CacheKey>
        {
            public bool Equals(CacheKey x, CacheKey y)
            {
                if (x.SharedMaterial != y.SharedMaterial)
                    return false;
                if (x.Shader != y.Shader)
                    return false;
                // The same list instance, or both null, counts as equal. Otherwise entries are
                // compared in order, and values are compared with object.Equals, so boxed numbers
                // and colours match by value.
                if (x.Properties != y.Properties)
                {
                    if (x.Properties == null || y.Properties == null || x.Properties.Count != y.Properties.Count)
                        return false;
                    for (int i = 0; i < x.Properties.Count; i++)
                    {
                        if (x.Properties.Keys[i] != y.Properties.Keys[i] ||
                            !Object.Equals(x.Properties.Values[i], y.Properties.Values[i]))
                            return false;
                    }
                }

                return true;
            }

            public int GetHashCode(CacheKey obj)
            {
                // Mixes with the usual 17 and 23 factors; e.g. a key holding only a base material
                // hashes to 17 * 23 + that material's hash.
                int key = 17;
                if (obj.SharedMaterial != null)
                    key = key * 23 + obj.SharedMaterial.GetHashCode();

                if (obj.Shader != null)
                    key = key * 23 + obj.Shader.GetHashCode();

                if (obj.Properties != null && obj.Properties.Count > 0)
                {
                    for (int i = 0; i < obj.Properties.Count; i++)
                    {
                        // The shader in the list is already mixed in through obj.Shader, so it is
                        // skipped here; Equals still compares it.
                        if (obj.Properties.Keys[i] == "Shader")
                            continue; // skip shader - it's already enough
                        
                        // A null value makes the nullable sum null, so the running hash restarts
                        // at 0; equal keys still hash the same.
                        key = (key * 23 + obj.Properties.Keys[i]?.GetHashCode()) ?? 0;
                        key = (key * 23 + obj.Properties.Values[i]?.GetHashCode()) ?? 0;
                    }
                }

                return key;
            }
        }

        /// <summary>
        /// Both dictionaries hold the same ReferenceInfo objects, so entries must be added and
        /// removed in both together.
        /// </summary>
        private readonly Dictionary<CacheKey, ReferenceInfo> _lookup = new Dictionary<CacheKey, ReferenceInfo>(new CacheComparer());
        private readonly Dictionary<Material, ReferenceInfo> _materialLookup = new Dictionary<Material, ReferenceInfo>();

        private readonly StringBuilder _stringBuilder = new StringBuilder();
        
        /// <summary>
        /// Destroys every cached material, except for an entry whose value is the caller's own
        /// shared material.
        /// </summary>
        public void Dispose()
        {
            foreach (var reference in _lookup.Values)
            {
                if (reference.Value != reference.Key.SharedMaterial)
                    Object.Destroy(reference.Value);
            }
            _lookup.Clear();
            _materialLookup.Clear();
        }

        public void Clear()
        {
            // Forgets every entry without destroying any material, unlike Dispose.
            _lookup.Clear();
            _materialLookup.Clear();
        }

        public void ReturnMaterial(Material material)
        {
            // The material must have come from GetPalette; any other material makes the dictionary
            // indexer throw KeyNotFoundException.
            _materialLookup[material].Count--;
        }

        public void UseMaterial(Material material)
        {
            _materialLookup[material].Count++;
        }

        public void UnloadUnusedMaterials()
        {
            // Entries are gathered first, because a dictionary cannot be changed while its values
            // are being enumerated.
            var toDelete = ListPool<ReferenceInfo>.Instance.Spawn();
            
            foreach (var cachedMaterial in _materialLookup.Values)
            {
                // Only an exact zero counts, so an entry fetched but never passed to UseMaterial
                // is dropped too.
                if (cachedMaterial.Count == 0)
                {
                    toDelete.Add(cachedMaterial);
                }
            }

            foreach (var cachedMaterial in toDelete)
            {
                _lookup.Remove(cachedMaterial.Key);
                _materialLookup.Remove(cachedMaterial.Value);
                if (cachedMaterial.Value != cachedMaterial.Key.SharedMaterial)
                    Object.Destroy(cachedMaterial.Value);
            }
            
            ListPool<ReferenceInfo>.Instance.Despawn(toDelete);
        }

        // properties is a map of:
        //     param name -> object
        //
        // special cases are "keywords" (bools) and "shader" (string)
        //
        // other types supported: int, float, Color, Texture, string "texture name"
        public Material GetPalette(Material sharedMaterial, SortedList<string, object> properties, Material shaderSourceMaterial = null)
        {
            // This lookup key shares the caller's list; a key is kept only after the list is
            // cloned below.
            var key = GenerateKey(sharedMaterial, properties, false);

            Shader shader = null;
            if (properties != null)
            {
                properties.TryGetValue("Shader", out shader);
            }

            ReferenceInfo info;
            if (!_lookup.TryGetValue(key, out info))
            {
                Material newMaterial;
                // With no shader and no properties the base material itself is cached and returned
                // unchanged, and the cache never destroys it.
                if (shader == null && (properties == null || properties.Count == 0))
                {
                    // default material can be used
                    newMaterial = sharedMaterial;
                }
                else
                {
                    _stringBuilder.Clear();
                    
                    // A shader source replaces the base as the origin of the copy, keeping the
                    // base's main texture when it has one. The cache key leaves the shader source
                    // out, so a later call that differs only in it returns this material.
                    if (shaderSourceMaterial != null)
                    {
                        newMaterial = new Material(shaderSourceMaterial);
                        if (sharedMaterial.HasProperty("_MainTex"))
                        {
                            newMaterial.mainTexture = sharedMaterial.mainTexture;
                        }

                        _stringBuilder.Append(shaderSourceMaterial.name);
                    }
                    else
                    {
                        newMaterial = new Material(sharedMaterial); 
                        _stringBuilder.Append(sharedMaterial.name);
                    }
                    
                    if (shader != null)
                    {
                        newMaterial.shader = shader;
                        _stringBuilder.Append(" (");
                        _stringBuilder.Append(shader.name);
                        _stringBuilder.Append(")");
                    }
                    
                    // Naming example: base "Wood" with shader "Unlit" becomes "Wood (Unlit)
                    // (Cached)".
                    _stringBuilder.Append(" (Cached)");
                    newMaterial.name = _stringBuilder.ToString();

                    foreach (var keyword in newMaterial.shaderKeywords)
                    {
                        newMaterial.EnableKeyword(keyword);
                    }
                    
                    // Bool values act as keywords whether or not the shader has a property of that
                    // name; other values are applied only when the material has that property. A
                    // string value renames the material instead of setting a property.
                    foreach (var kvp in properties)
                    {
                        if (kvp.Value is bool)
                        {
                            // Property is actually a Keyword
                            if ((bool) kvp.Value)
                            {
                                newMaterial.EnableKeyword(kvp.Key);
                            }
                            else
                            {
                                newMaterial.DisableKeyword(kvp.Key);
                            }
                        }
                        else if (newMaterial.HasProperty(kvp.Key))
                        {
                            if (kvp.Value is int)
                            {
                                newMaterial.SetInt(kvp.Key, (int)kvp.Value);
                            }
                            else if (kvp.Value is float)
                            {
                                newMaterial.SetFloat(kvp.Key, (float)kvp.Value);
                            }
                            else if (kvp.Value is Color)
                            {
                                newMaterial.SetColor(kvp.Key, (Color)kvp.Value);
                            }
                            else if (kvp.Value is Texture)
                            {
                                newMaterial.SetTexture(kvp.Key, (Texture) kvp.Value);
                            }
                            else if (kvp.Value is string)
                            {
                                newMaterial.name = (string) kvp.Value;
                            }
                            else if (kvp.Value == null)
                            {
                                // note: we could be explicitly providing a nil texture to override the base material
                                newMaterial.SetTexture(kvp.Key, null);
                            }
                            else
                            {
                                Assert.CreateException("invalid type in material properties");
                            }
                        }
                    }
                }
                
                // The stored key gets its own copy of the list, so later edits to the caller's
                // list cannot change a key already in the dictionary.
                key = GenerateKey(sharedMaterial, properties, true);

                info = new ReferenceInfo();
                info.Key = key;
                info.Value = newMaterial;

                _lookup.Add(key, info);
                _materialLookup.Add(newMaterial, info);
            }

            return info.Value;
        }

        private CacheKey GenerateKey(Material sharedMaterial, SortedList<string, object> properties, bool cloneProperties)
        {
            Shader shader = null;
            if (properties != null)
            {
                properties.TryGetValue("Shader", out shader);
            }

            // An empty list is treated like null, so both look up the same entry.
            if (properties != null && properties.Count == 0)
            {
                properties = null;
            }

            if (cloneProperties && properties != null)
            {
                properties = new SortedList<string, object>(properties);
            }

            return new CacheKey()
            {
                SharedMaterial = sharedMaterial,
                Shader = shader,
                Properties = properties
            };
        }

        /// <summary>
        /// Shaders that stand in for a renderer's own while an effect (an emissive overlay) is on.
        /// </summary>
        public enum Effects
        {
            Emission,
            EmissionUrp,
        }

        /// <summary>
        /// The material that draws an effect, one for each render pipeline; a scene gives them in
        /// its settings.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Material EmissionMaterial;
            public Material EmissionUrpMaterial;
        }

        /// <summary>
        /// Stays null when the scene binds no Settings, which makes GetOverrideMaterial return
        /// null.
        /// </summary>
        [InjectOptional]
        private Settings _settings = null;

        /// <summary>
        /// The material that draws the effect in place of original, or null when the scene gives
        /// none (the renderer then keeps its own).
        /// </summary>
        public Material GetOverrideMaterial(Effects effect, Material original)
        {
            if (_settings == null || original == null)
            {
                return null;
            }

            // Any effect other than Emission gets the URP material.
            return effect == Effects.Emission ? _settings.EmissionMaterial : _settings.EmissionUrpMaterial;
        }

        /// <summary>
        /// Carries the original material's texture and colour over to the override material's
        /// properties, so the object keeps its look under the effect.
        /// </summary>
        public void ExtractOverrideProperties(Material original, SortedList<string, object> properties)
        {
            // Existing entries in properties are overwritten, and a property the original lacks is
            // left as it was.
            if (original.HasProperty("_MainTex"))
            {
                properties["_MainTex"] = original.mainTexture;
            }

            if (original.HasProperty("_Color"))
            {
                properties["_Color"] = original.color;
            }
        }
    }
}
