/*
 * Pairs a loaded Texture2D with the URL it came from; both fields are readonly and set once in the
 * constructor.
 */
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class VideoLoadResult
    {
        public readonly Texture2D Image;
        public readonly string Url;

        public VideoLoadResult(
            Texture2D image, string url)
        {
            Image = image;
            Url = url;
        }
    }
}
