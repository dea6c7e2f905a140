// Stand-in of the game engine's ScriptableObject: a data object; CreateInstance makes one with the
// engine's defaults (serializable class fields made, lists empty) and calls its Awake and OnEnable.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            FillDefaults(instance);
            instance.name = "";
            instance.CallMessage("Awake");
            instance.CallMessage("OnEnable");
            return instance;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var type in SafeTypes(assembly))
                    if (type.Name == className && typeof(ScriptableObject).IsAssignableFrom(type))
                        return CreateInstance(type);
            return null;
        }

        static Type[] SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }

        void CallMessage(string message)
        {
            for (var t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e, this);
                }
                return;
            }
        }

        // The engine's serializer leaves no serialized field of a serializable class, list or array null
        // (a dictionary it does not serialize: it stays null).
        internal static void FillDefaults(object target)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                if (f.GetValue(target) != null) continue;
                var type = f.FieldType;
                if (type == typeof(string)) f.SetValue(target, "");
                else if (type.IsArray) f.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                else if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType && !type.IsInterface) f.SetValue(target, Activator.CreateInstance(type));
                else if (type.IsClass && !type.IsAbstract && !typeof(Object).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false)
                         && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    var value = Activator.CreateInstance(type, true);
                    f.SetValue(target, value);
                    FillDefaults(value);
                }
            }
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            CallMessage("OnDisable");
            CallMessage("OnDestroy");
            base.DestroyNow();
        }
    }
}
