/*
 * Holds the shared default tool colour as a fully opaque Color32.
 */
using UnityEngine;
using ModestTree.Mellevo;


namespace ModestTree.Mellevo.Explorer
{
    public static class ExplorerPlayerConstants
    {
        public static Color DefaultToolColor = new Color32(251, 187, 046, 255);
    }
}
