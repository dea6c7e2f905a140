// Stand-in of the HTTP/WebSocket asset's update delegator (namespace BestHTTP): a hidden object
// whose Update hands the WebSocket callbacks, queued by the socket threads, to the code on the
// player loop.
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace BestHTTP
{
    public class HTTPUpdateDelegator : MonoBehaviour
    {
        static HTTPUpdateDelegator _instance;
        static readonly ConcurrentQueue<Action> _callbacks = new ConcurrentQueue<Action>();

        /// <summary>
        /// Made on the player loop's thread, the first time a socket opens.
        /// </summary>
        internal static void CheckInstance()
        {
            if (_instance != null)
            {
                return;
            }
            var go = new GameObject("HTTP Update Delegator");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<HTTPUpdateDelegator>();
        }

        internal static void Enqueue(Action callback)
        {
            _callbacks.Enqueue(callback);
        }

        void Update()
        {
            Action callback;
            while (_callbacks.TryDequeue(out callback))
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
