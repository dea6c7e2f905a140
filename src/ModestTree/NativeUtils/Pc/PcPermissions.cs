/*
 * Implements the desktop permission interface with no state and no setup order. Checks return true
 * synchronously, and each request or query returns an already completed Task holding true, so an
 * awaiting caller continues at once without yielding.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.NativeUtils.Pc
{
	/// <summary>
	/// Desktop needs no runtime grants here, so every check and request reports granted at once.
	/// </summary>
	public class PcPermissions : INativePermissions
	{
		public bool IsMicrophoneAuthorized()
		{
			return true;
		}

		public bool IsCameraAuthorized()
		{
			return true;
		}

		public bool IsReadAuthorized()
		{
			return true;
		}

		public bool IsWriteAuthorized()
		{
			return true;
		}

		public bool IsGalleryAuthorized()
		{
			return true;
		}

		public Task<bool> RequestMicrophone()
		{
			return Task.FromResult(true);
		}

		public Task<bool> RequestCamera()
		{
			return Task.FromResult(true);
		}

		public Task<bool> RequestRead()
		{
			return Task.FromResult(true);
		}

		public Task<bool> RequestWrite()
		{
			return Task.FromResult(true);
		}

		/// <summary>
		/// Nothing to open on desktop; completes immediately.
		/// </summary>
		public Task OpenSettings()
		{
			// Awaiting this continues in the same frame, unlike the iOS version, which waits one
			// frame.
			return Task.CompletedTask;
		}

		public Task<bool> RequestGallery()
		{
			return Task.FromResult(true);
		}

		/// <summary>
		/// Returns a constant rather than calling IsCameraAuthorized, so the two agree only because
		/// both are hardcoded true.
		/// </summary>
		public Task<bool> HasCameraPermissions()
		{
			return Task.FromResult(true);
		}

		public Task<bool> RequestCameraPermissions()
		{
			return Task.FromResult(true);
		}

		public Task<bool> HasPhotoPermissions()
		{
			return Task.FromResult(true);
		}

		public Task<bool> RequestPhotoPermissions()
		{
			return Task.FromResult(true);
		}

		public Task<bool> HasLocationPermissions()
		{
			return Task.FromResult(true);
		}

		/// <summary>
		/// Nothing prompts here, so callers never see a denial.
		/// </summary>
		public Task<bool> RequestLocationPermissions()
		{
			return Task.FromResult(true);
		}
	}
}
