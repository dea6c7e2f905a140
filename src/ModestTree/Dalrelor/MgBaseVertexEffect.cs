/*
 * Marked obsolete with error set, so any reference to this type or its method fails to compile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [Obsolete("Use BaseMeshEffect instead", true)]
    public abstract class MgBaseVertexEffect
    {
        [Obsolete("Use BaseMeshEffect.ModifyMeshes instead", true)]
        public abstract void ModifyVertices(List<UIVertex> vertices);
    }
}
