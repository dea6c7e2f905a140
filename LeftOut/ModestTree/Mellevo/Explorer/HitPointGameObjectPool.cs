/*
 * Pools game objects for hit points by passing GameObjectPoolBase a nested factory that adds
 * nothing to GameObjectFactoryBase, together with the root label "HitPointPoolRoot".
 */
using System;
using ModestTree.Mellevo;
using Zenject;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class HitPointGameObjectPool : GameObjectPoolBase
    {

        public HitPointGameObjectPool(
            GameObjectFactory gameObjectFactory) :
                base(gameObjectFactory, "HitPointPoolRoot")
        {
        }

        public class GameObjectFactory : GameObjectFactoryBase
        {
            public GameObjectFactory()
            {
            }
        }
    }

}
