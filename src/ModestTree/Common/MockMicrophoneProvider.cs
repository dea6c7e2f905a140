/*
 * Implements IMicrophoneProvider with no devices: GetDevices returns an empty array, GetDeviceCaps
 * reports 0 for both frequencies, and Create returns null for any arguments.
 */
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Common
{
    public class MockMicrophoneProvider : IMicrophoneProvider
    {
        public void GetDeviceCaps(string deviceId, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        public string[] GetDevices()
        {
            return new string[] {};
        }

        public IMicrophoneStreamSource Create(string deviceId, bool loop, int lengthSec, int frequency)
        {
            return null;
        }
    }
}
