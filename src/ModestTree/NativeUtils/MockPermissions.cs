/*
 * Permission stub that makes no platform calls. Every check reports denied except gallery access.
 * Each request completes at once: microphone, camera, read and write log a warning and return
 * false, while gallery returns true without a warning.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Android;
using Zenject;

namespace ModestTree.NativeUtils
{
    public partial class MockPermissions : INativePermissions
    {
        public bool IsMicrophoneAuthorized()
        {
            return false;
        }

        public bool IsCameraAuthorized()
        {
            return false;
        }

        public bool IsReadAuthorized()
        {
            return false;
        }

        public bool IsWriteAuthorized()
        {
            return false;
        }

        /// <summary>
        /// Unlike the other checks this returns true, matching RequestGallery below.
        /// </summary>
        public bool IsGalleryAuthorized()
        {
            return true;
        }

        /// <summary>
        /// Requests never prompt, and the warning marks each call that cannot grant access.
        /// </summary>
        public Task<bool> RequestMicrophone()
        {
            Log.Warn("Requesting access to microphone with mock will not do anything");
            return Task.FromResult(false);
        }

        public Task<bool> RequestCamera()
        {
            Log.Warn("Requesting access to camera with mock will not do anything");
            return Task.FromResult(false);
        }

        public Task<bool> RequestRead()
        {
            Log.Warn("Requesting read access to file system with mock will not do anything");
            return Task.FromResult(false);
        }

        public Task<bool> RequestWrite()
        {
            Log.Warn("Requesting write access to file system with mock will not do anything");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Completes immediately without opening anything.
        /// </summary>
        public Task OpenSettings()
        {
            return Task.CompletedTask;
        }

        public Task<bool> RequestGallery()
        {
            return Task.FromResult(true);
        }
    }
}
