/*
 * Returns the one runtime type shared by every element of a list, or null when the list is empty,
 * holds a null entry, or mixes types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using Zenject;
using UniRx;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class PropertiesUtil
    {
        public static Type TryGetCommonType(List<object> objects)
        {
            if (objects.Count == 0)
            {
                return null;
            }

            if (objects.Contains(null))
            {
                return null;
            }

            // Types must match exactly, so a derived-type element next to its base type gives
            // null.
            var commonType = objects[0].GetType();

            if (objects.All(x => x.GetType() == commonType))
            {
                return commonType;
            }

            return null;
        }
    }
}
