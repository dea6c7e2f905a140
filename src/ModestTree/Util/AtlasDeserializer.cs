/*
 * Parses a JSON array of atlas entries into a list of AtlasInfo, where each entry places one named
 * image as a rectangle inside a numbered atlas texture.
 */
using System.Collections.Generic;
using ModestTree;
using Newtonsoft.Json;

namespace ModestTree.Util
{
    public static class AtlasDeserializer
    {
        public static List<AtlasInfo> DeserializeAtlas(string jsonStr)
        {
            return JsonSerializerHelper.Deserialize<List<AtlasInfo>>(jsonStr);
        }

        public class AtlasInfo
        {
            public string FileName { get; set; }
            public string GlobalId { get; set; }
            public string ImageName { get; set; }
            public int AtlasIndex { get; set; }
            public UnityEngine.Rect Rect { get; set; }
        }
    }
}
