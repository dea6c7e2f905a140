using System;
using ModestTree.Mellevo;

namespace ModestTree.Util
{
    /// <summary>
    /// Pairs a material with its ElvaZo mapping, image type and layout.
    /// </summary>
    [Serializable]
    public class SkyboxVarients
    {
        public UnityEngine.Material Material;
        public ElvaZo.Mappings Mapping;
        public ElvaZo.ImageTypes ImageType;
        public ElvaZo.Layouts Layout;
    }
}
