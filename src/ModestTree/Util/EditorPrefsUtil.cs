using System;

namespace ModestTree.Util
{
    public static class EditorPrefsUtil
    {
        public static T GetVariable<T>(string key)
        {
            return GetVariable(key, default(T));
        }

        public static T GetVariable<T>(string key, T defaultValue)
        {
            // Sadly we seem to be stuggling to find some way of doing this properly without boxing
            return (T)GetVariableInternal(typeof(T), key, defaultValue);
        }

        public static object GetVariableInternal(Type type, string key, object defaultValue)
        {
            #if UNITY_EDITOR

            if (UnityEditor.EditorPrefs.HasKey(key))
            {
                if (type == typeof(bool))
                {
                    var value = UnityEditor.EditorPrefs.GetBool(key);

                    if (value == (bool)defaultValue)
                    {
                        Unset(key);
                    }

                    return value;
                }

                if (type == typeof(int))
                {
                    var value = UnityEditor.EditorPrefs.GetInt(key);

                    if (value == (int)defaultValue)
                    {
                        Unset(key);
                    }

                    return value;
                }

                if (type == typeof(float))
                {
                    var value = UnityEditor.EditorPrefs.GetFloat(key);

                    if (value == (float)defaultValue)
                    {
                        Unset(key);
                    }

                    return value;
                }

                if (type == typeof(string))
                {
                    var value = UnityEditor.EditorPrefs.GetString(key);

                    if (value == (string)defaultValue)
                    {
                        Unset(key);
                    }

                    return value;
                }

                if (type.IsEnum())
                {
                    // For some reason we need to do this check for enums even though we don't for other types
                    if (UnityEditor.EditorPrefs.HasKey(key))
                    {
                        return Enum.Parse(type, UnityEditor.EditorPrefs.GetString(key));
                    }

                    if (defaultValue == null)
                    {
                        defaultValue = Activator.CreateInstance(type);
                    }

                    return defaultValue;
                }

                throw Assert.CreateException("Unhandled variable type: {0}", type.Name);
            }

            return defaultValue;
            #else
            throw Assert.CreateException("Editor prefs unsupported on current platform");
            #endif
        }

        public static void SetVariable<T>(string key, T value)
        {
            SetVariableInternal(typeof(T), key, value);
        }

        static void SetVariableInternal(Type type, string key, object value)
        {
            #if UNITY_EDITOR

            if (type == typeof(bool))
            {
                // We store the key in editor prefs even if it's the same as the default
                // value, since callers may read it with a different default
                UnityEditor.EditorPrefs.SetBool(key, (bool)value);
            }
            else if (type == typeof(int))
            {
                UnityEditor.EditorPrefs.SetInt(key, (int)value);
            }
            else if (type == typeof(float))
            {
                UnityEditor.EditorPrefs.SetFloat(key, (float)value);
            }
            else if (type == typeof(string))
            {
                UnityEditor.EditorPrefs.SetString(key, (string)value);
            }
            else if (type.IsEnum())
            {
                UnityEditor.EditorPrefs.SetString(key, value.ToString());
            }
            else
            {
                throw Assert.CreateException("Unhandled variable type: {0}", type.Name);
            }

            #else
            throw Assert.CreateException("Editor prefs unsupported on current platform");
            #endif
        }

        public static void Unset(string key)
        {
            #if UNITY_EDITOR
            UnityEditor.EditorPrefs.DeleteKey(key);
            #endif
        }
    }
}
