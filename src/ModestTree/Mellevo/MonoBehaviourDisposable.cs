/*
 * Lets a MonoBehaviour be disposed through IDisposable: disposing marks it once and destroys its
 * whole game object.
 */
using System;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class MonoBehaviourDisposable : MonoBehaviour, IDisposable
    {
        protected bool _isDisposed = false;
        
        public virtual void Dispose()
        {
            Assert.That(!_isDisposed);
            _isDisposed = true;
            GameObject.Destroy(gameObject);
        }
    }
}
