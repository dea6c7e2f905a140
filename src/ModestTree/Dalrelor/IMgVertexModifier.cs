/*
 * Retired vertex-list modifier; its Obsolete error flag is true, so any reference fails to
 * compile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    [Obsolete("Use IMeshModifier instead", true)]
    public interface IMgVertexModifier
    {
        [Obsolete("use IMeshModifier.ModifyMesh (VertexHelper verts)  instead", true)]
        void ModifyVertices(List<UIVertex> verts);
    }
}
