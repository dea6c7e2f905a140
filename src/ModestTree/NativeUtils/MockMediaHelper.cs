/*
 * Fallback media helper that saves nothing: it logs an error and returns a completed task holding
 * false.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.NativeUtils
{
    public class MockMediaHelper : INativeMediaHelper
    {
        public Task<bool> SaveImageToGallery(byte[] mediaBytes, string album, string filename)
        {
            Log.Error("No proper media helper has been created. Is this in error?");
            return Task.FromResult(false);
        }
    }
}
