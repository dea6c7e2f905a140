/*
 * Pools game objects for the hit point text layer by passing GameObjectPoolBase a nested factory
 * that adds nothing to GameObjectFactoryBase, together with the label "HitPointTextLayerPoolRoot".
 */
using System;
using ModestTree.Mellevo;
using Zenject;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
    public class HitPointTextLayerGameObjectPool : GameObjectPoolBase
    {

        public HitPointTextLayerGameObjectPool(
            GameObjectFactory gameObjectFactory) :
                base(gameObjectFactory, "HitPointTextLayerPoolRoot")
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
