/*
 * Pools game objects for the hit point target line layer by passing GameObjectPoolBase a nested
 * factory that adds nothing to GameObjectFactoryBase, together with the label
 * "HitPointTargetLineLayerPoolRoot".
 */
using System;
using ModestTree.Mellevo;
using Zenject;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class HitPointTargetLineLayerGameObjectPool : GameObjectPoolBase
    {

        public HitPointTargetLineLayerGameObjectPool(
            GameObjectFactory gameObjectFactory) :
                base(gameObjectFactory, "HitPointTargetLineLayerPoolRoot")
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
