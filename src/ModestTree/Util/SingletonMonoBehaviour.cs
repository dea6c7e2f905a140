using System.Linq;
using UnityEngine;
using ModestTree;

namespace ModestTree.Util
{
    // Inherit from this base class to create a singleton.
    // e.g. public class MyClassName : SingletonMonoBehaviour<MyClassName> {}
    public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
    {
        /// <summary>
        /// Shared by every closed generic type only per T; once any instance of this T is
        /// destroyed, Instance asserts from then on.
        /// </summary>
        static bool _applicationIsQuitting = false;
        static T _instance;

        // Access this class through the Instance property.
        public static T Instance
        {
            get
            {
                Assert.That(!_applicationIsQuitting, "Singleton Instance '" + typeof(T) + "' already destroyed!");

                // The engine's overloaded == also treats a destroyed component as null, so access
                // creates a fresh GameObject.
                if (_instance == null)
                {
                    var obj = new GameObject();
                    obj.name = typeof(T).ToString();
                    _instance = obj.AddComponent<T>();
                }

                return _instance;
            }
        }

        public void OnDestroy()
        {
            // A second OnDestroy for the same T fails this assert.
            Assert.That(!_applicationIsQuitting);
            _applicationIsQuitting = true;
        }
    }
}
