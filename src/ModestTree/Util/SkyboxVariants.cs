/*
 * Serializable record pairing a Material with ElvaZo mapping, image type and layout values, so
 * Unity can store them together.
 */
using System;
using ModestTree.Mellevo;
using UnityEngine;

namespace ModestTree.Util
{
    [Serializable]
    public class SkyboxVariants
    {
        public ElvaZo.Mappings Mapping;
        public ElvaZo.ImageTypes ImageType;
        public ElvaZo.Layouts Layout;
        public Material Material;
    }
}
