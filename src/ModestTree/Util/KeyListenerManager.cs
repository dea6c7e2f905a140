/*
 * Dispatches key presses to callbacks once per frame. Callers register actions per KeyCode, and
 * each Tick, which Zenject drives as an ITickable, runs the actions of every registered key that
 * went down that frame. A separate KeyDown event reports each pressed key to its subscribers,
 * whether or not that key has listeners.
 */
using System;
using System.Collections.Generic;
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    public class KeyListenerManager : ITickable
    {
        /// <summary>
        /// Maps each key to its actions in registration order; a handler added twice for one key
        /// runs twice per press.
        /// </summary>
        readonly Dictionary<KeyCode, List<Action>> _handlers = new Dictionary<KeyCode, List<Action>>();
        public event Action<KeyCode> KeyDown;

        [Inject]
        public KeyListenerManager()
        {
        }

        public void AddListener(KeyCode key, Action handler)
        {
            List<Action> handlers;

            if (!_handlers.TryGetValue(key, out handlers))
            {
                handlers = new List<Action>();
                _handlers.Add(key, handlers);
            }

            handlers.Add(handler);
        }

        public void RemoveListener(KeyCode key, Action handler)
        {
            // Indexing throws KeyNotFoundException for a key that never had a listener added.
            _handlers[key].RemoveWithConfirm(handler);
        }

        public void Tick()
        {
            foreach (var pair in _handlers)
            {
                if (Input.GetKeyDown(pair.Key))
                {
                    // Handlers run over a copy of the list, so a handler may add or remove
                    // a listener for this key during dispatch.
                    foreach (var handler in new List<Action>(pair.Value))
                    {
                        handler();
                    }
                }
            }

            // The scan over every key code runs only while KeyDown has a subscriber.
            if (KeyDown != null)
            {
                foreach (var key in EnumHelper.Iterate<KeyCode>())
                {
                    if (Input.GetKeyDown(key))
                    {
                        KeyDown.Invoke(key);
                    }
                }
            }
        }
    }
}
