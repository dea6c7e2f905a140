/*
 * Copies each camera that Unity's WebCamTexture currently lists into a WebcamDeviceInfo and
 * returns the array as an already completed task, which is empty when no camera is present.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.Common {
  public class UnityWebcamDeviceProvider : IWebcamDeviceProvider {
    public Task<WebcamDeviceInfo[]> GetDevices() {
      var result = new List<WebcamDeviceInfo>();

      foreach (var device in WebCamTexture.devices) {
        result.Add(new WebcamDeviceInfo {
          availableResolutions = device.availableResolutions,
          depthCameraName = device.depthCameraName,
          isAutoFocusPointSupported = device.isAutoFocusPointSupported,
          isFrontFacing = device.isFrontFacing,
          kind = device.kind,
          name = device.name
        });
      }

      return Task.FromResult(result.ToArray());
    }
  }
}
