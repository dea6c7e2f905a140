using UnityEngine;

namespace ModestTree.Dalrelor
{
    // Used by the renderer to get a modified version of the default UI shader
    public interface IMgMaterialModifier
    {
        /// <summary>
        /// Returns the material to render with, built from baseMaterial.
        /// </summary>
        Material GetModifiedMaterial(Material baseMaterial);
    }
}
