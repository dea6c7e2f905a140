/*
 * Serializable pair of strings for a preset skybox: a friendly name and a name.
 */
using System;
using Object = UnityEngine.Object;

namespace ModestTree.Util
{
    [Serializable]
    public class PresetSkybox
    {
        public string FriendlyName;
        public string Name;
    }
}
