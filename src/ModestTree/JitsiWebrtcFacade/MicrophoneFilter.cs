/*
 * Sends the audio that passes through the attached AudioSource into a WebRTC AudioStreamTrack from
 * Unity's audio-filter callback, then zeroes the buffer so the source plays silence locally.
 */
using System;
using Unity.WebRTC;
using UnityEngine;
using Zenject;


namespace ModestTree.JitsiWebrtcFacade
{
    [RequireComponent(typeof(AudioSource))]
    public class MicrophoneFilter : MonoBehaviour
    {
        private int _sampleRate;
        
        public AudioStreamTrack StreamTrack
        {
            get => _audioStreamTrack;
            set => _audioStreamTrack = value;
        }

        private AudioStreamTrack _audioStreamTrack;
        private AudioSource _audioSource;
        
        private void Awake()
        {
            // Read once; every buffer handed to the track is tagged with this rate.
            _sampleRate = AudioSettings.outputSampleRate;
            _audioSource = GetComponent<AudioSource>();
        }
        
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Even without a track the buffer is zeroed, so nothing is heard.
            if (_audioStreamTrack == null || _audioSource == null)
            {
                Array.Clear(data, 0, data.Length);
                return;
            }
            
            var nativeArray = new Unity.Collections.NativeArray<float>(data, Unity.Collections.Allocator.Temp);
            try
            {
                _audioStreamTrack?.SetData(ref nativeArray, channels, _sampleRate);
            }
            catch (Exception)
            {
                // Dropping the track after a failure sends every later callback down the silent
                // early return instead of failing again.
                _audioStreamTrack = null;
                throw;
            }
            finally
            {
                nativeArray.Dispose();
            }

            Array.Clear(data, 0, data.Length);
        }

        private void OnDestroy()
        {
            _audioStreamTrack = null;
        }
    }
}
