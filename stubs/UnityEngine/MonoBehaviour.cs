// Stand-in of the game engine's MonoBehaviour: its messages (Awake, OnEnable, Start, Update, ...) are
// found by reflection and called by the player loop; coroutines and Invoke run on that loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> _messages = new ConcurrentDictionary<(Type, string), MethodInfo>();


        internal static MethodInfo FindMessage(Type type, string name)
            => _messages.GetOrAdd((type, name), key =>
            {
                for (var t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.Name == key.Item2 && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                            return m;
                }
                return null;
            });

        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        internal override void CallMessage(string message) => InvokeMessage(message, null, true);

        internal bool InvokeMessage(string message, object argument, bool logErrors = true)
        {
            var method = FindMessage(GetType(), message);
            if (method == null) return false;
            try
            {
                var parameters = method.GetParameters();
                var result = method.Invoke(this, parameters.Length == 0 ? null : new[] { argument });
                if (result is IEnumerator routine && method.ReturnType == typeof(IEnumerator))
                    StartCoroutine(routine);
            }
            catch (TargetInvocationException e) when (logErrors)
            {
                Debug.LogException(e.InnerException ?? e, this);
            }
            return true;
        }

        public static void print(object message) => Debug.Log(message);

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var method = FindMessage(GetType(), methodName);
            if (method == null) throw new MissingMethodException(GetType().Name, methodName);
            var routine = (IEnumerator)method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
            var coroutine = StartCoroutine(routine);
            if (coroutine != null) coroutine.MethodName = methodName;
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) PlayerLoop.StopCoroutine(this, routine);
        }
        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null) PlayerLoop.StopCoroutine(this, routine);
        }
        public void StopCoroutine(string methodName) => PlayerLoop.StopCoroutine(this, methodName);
        public void StopAllCoroutines() => PlayerLoop.StopAllCoroutines(this);

        // ---- Invoke ----

    }
}
