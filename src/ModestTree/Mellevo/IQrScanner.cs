/*
 * Converts between QR text and raw Color32 pixel arrays of a given size.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public interface IQrScanner
    {
        string Decode(Color32[] texture, int width, int height);
        Color32[] Encode(string data, out int width, out int height);
    }
}
