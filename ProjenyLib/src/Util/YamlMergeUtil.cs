using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ProjenyLib.Util
{
    public static class YamlMergeUtil
    {
        /// <summary>
        /// Load Yaml Configuration files with class T definition, Then merge 
        /// them so that the configurations in the last file override the previous.
        /// 
        /// Upon exit, we construct a new/final class =T instance which contains all
        /// of the configurations properly merged into T.
        /// </summary>
        public static T LoadConfig<T>(params string[] yamlPaths)
            where T : class, new()
        {
            var configs = LoadConfigs<T>(yamlPaths);
            return MergeConfigs(configs);
        }

        /// <summary>
        /// Takes a collection of Yaml Classes T and merges them in order.  
        /// Returns a new instance with T having all settings applied.
        /// 
        /// The last configuration properties override the earlier settings.
        /// </summary>
        public static T MergeConfigs<T>(IEnumerable<T> yamlParts)
            where T : class, new()
        {
            // Stays null when every part is null or there are no parts, so callers can get null
            // back.
            T result = null;

            foreach (var configPart in yamlParts)
            {
                if (configPart != null)
                {
                    result = result ?? new T();
                    MergeConfig(result, configPart);
                }
            }

            return result;
        }

        /// <summary>
        /// Takes a collection of Yaml Classes T and merges them in order.  
        /// Returns a new instance with T having all settings applied.
        /// 
        /// The last configuration properties override the earlier settings.
        /// </summary>
        public static T MergeConfigs<T>(params T[] others)
            where T : class, new()
        {
            return MergeConfigs(others.AsEnumerable());
        }

        /// <summary>
        /// Merge 'other' YamlClass into 'final'.  Collections are merged/unionized,
        /// primitives are overridden.
        /// </summary>
        public static void MergeConfig<T>(this T final, T other)
        {
            if (other != null)
                MergeProperties(final, other);
        }

        /// <summary>
        /// Loads multiple constructs of a Strongly Typed Yaml Object and then returns them
        /// loaded as deserialized objects.
        /// </summary>
        private static IEnumerable<T> LoadConfigs<T>(params string[] yamlPaths)
                where T : class
        {
            foreach (var yamlPath in yamlPaths)
            {
                // Missing files are skipped silently, and so are files that deserialize to null.
                // Path order sets the override order.
                if (File.Exists(yamlPath))
                {
                    var yamlPart = File.ReadAllText(yamlPath);
                    var config = YamlSerializer.Deserialize<T>(yamlPart, true);

                    if (config != null)
                        yield return config;
                }
            }
        }

        /// <summary>
        /// Should be called on all Settings classes, to copy 'other' settings into 'final'.
        /// 
        /// NOTE: This is Reflection heavy.  This is NOT performance cirital code, as it 
        /// is only run on startup.  
        /// </summary>
        private static void MergeProperties(object final, object other)
        {
            // The type comes from final. other is read with final's property infos, so it has to
            // be the same type or assignable to it.
            var finalType = final?.GetType() ?? other?.GetType();
            if (finalType == null) return;

            var attribType = typeof(MergePropertiesAttribute);

            // Types used here must carry MergePropertiesAttribute, otherwise the merge throws.
            if (!finalType.HasAttribute(attribType))
                throw new ProjenyException("Type '" + finalType.FullName + "' missing '" + attribType.FullName + "' attribute.");

            var bindFlags = BindingFlags.Instance | BindingFlags.Public;

            var finalProps = finalType.GetProperties(bindFlags);

            foreach (var finalProp in finalProps)
            {
                var otherValue = finalProp.GetValue(other);

                // A null in other never clears final, so a later layer cannot unset a value.
                if (otherValue != null)
                {
                    // The order of the checks matters: dictionaries and lists are merged,
                    // attributed types recurse, and everything else is overwritten.
                    if (finalProp.PropertyType.GetInterface("IDictionary") != null)
                    {
                        var finalValue = GetOrCreateValue(finalProp, final);
                        MergeDictionary(finalProp, finalValue, otherValue);
                    }
                    else if (finalProp.PropertyType.GetInterface("IList") != null)
                    {
                        var finalValue = GetOrCreateValue(finalProp, final);
                        MergeList(finalValue, otherValue);
                    }
                    else if (finalProp.PropertyType.HasAttribute(attribType))
                    {
                        var finalValue = GetOrCreateValue(finalProp, final);
                        MergeProperties(finalValue, otherValue);
                    }
                    else
                    {
                        finalProp.SetValue(final, otherValue);
                    }
                }
            }
        }

        /// <summary>
        /// Keys from other overwrite matching keys in final. Values are not merged in depth.
        /// </summary>
        private static void MergeDictionary(PropertyInfo prop, object finalObj, object otherObj)
        {
            if (otherObj == null) return;

            var final = (IDictionary)finalObj;
            var other = (IDictionary)otherObj;

            foreach (var key in other.Keys)
            {
                try
                {
                    if (final.Contains(key))
                    {
                        final[key] = other[key];
                    }
                    else
                    {
                        final.Add(key, other[key]);
                    }
                }
                catch (ArgumentException) // Should never happen because we check for Contains
                {
                    final[key] = other[key];
                }
            }
        }

        /// <summary>
        /// Appends only entries not already present, using the list's Contains equality. Existing
        /// order is kept.
        /// </summary>
        private static void MergeList(object finalObj, object otherObj)
        {
            if (otherObj == null) return;

            var final = (IList)finalObj;
            var other = (IList)otherObj;

            foreach (var entry in other)
            {
                var wasFound = final.Contains(entry);
                if (!wasFound)
                    final.Add(entry);
            }
        }

        private static object GetOrCreateValue(PropertyInfo prop, object owner)
        {
            var value = prop.GetValue(owner);

            if (value == null)
            {
                // Needs a public parameterless constructor on the property type. Interface-typed
                // properties would fail here.
                value = Activator.CreateInstance(prop.PropertyType);
                prop.SetValue(owner, value);
            }

            return value;
        }

        public class MergePropertiesAttribute : Attribute
        {

        }
    }
}
