/*
 * Pools game objects for the hit point image layer by passing GameObjectPoolBase a nested factory
 * that adds nothing to GameObjectFactoryBase, together with the label
 * "HitPointImageLayerPoolRoot".
 */
using System;
using ModestTree.Mellevo;
using Zenject;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class HitPointImageLayerGameObjectPool : GameObjectPoolBase
    {

        public HitPointImageLayerGameObjectPool(
            GameObjectFactory gameObjectFactory) :
                base(gameObjectFactory, "HitPointImageLayerPoolRoot")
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
