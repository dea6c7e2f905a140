// Stand-in of the AR Foundation package and its subsystems: no AR device is present, so the
// availability check reports the session unsupported, nothing is ever tracked and raycasts hit
// nothing; managers keep the values set on them.
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.XR.ARSubsystems
{
    [System.Flags]
    public enum TrackableType { None = 0, PlaneWithinPolygon = 1, PlaneWithinBounds = 2, PlaneWithinInfinity = 4, PlaneEstimated = 8, Planes = 15, FeaturePoint = 16, Image = 32, Face = 64, All = -1 }

    [System.Flags]
    public enum PlaneDetectionMode { None = 0, Horizontal = 1, Vertical = 2 }

    public enum TrackingState { None, Limited, Tracking }

    public interface IReferenceImageLibrary
    {
        int count { get; }
    }

    public struct XRReferenceImage
    {
        public string name { get; set; }
    }

    public struct XRImageTrackingSubsystemDescriptor
    {
        public bool supportsMutableLibrary { get; set; }
    }

    public class XRPlaneSubsystem
    {
        public bool running => false;
    }

    public class XRImageTrackingSubsystem
    {
        public bool running => false;
    }

    public enum AddReferenceImageJobStatus { None, Pending, Success, ErrorInvalidImage, ErrorUnknown }

    public struct AddReferenceImageJobState
    {
        public Unity.Jobs.JobHandle jobHandle { get; internal set; }
        public AddReferenceImageJobStatus status { get; internal set; }
    }
}

namespace UnityEngine.XR.ARFoundation
{
    using UnityEngine.XR.ARSubsystems;

    /// <summary>A library that images can be added to at run time; no device builds one here.</summary>
    public abstract class MutableRuntimeReferenceImageLibrary : IReferenceImageLibrary
    {
        public abstract int count { get; }

        public abstract AddReferenceImageJobState ScheduleAddImageWithValidationJob(Texture2D texture, string name, float? widthInMeters);
    }

    public enum ARSessionState { None, Unsupported, CheckingAvailability, NeedsInstall, Installing, Ready, SessionInitializing, SessionTracking }

    public class ARSession : MonoBehaviour
    {
        public static ARSessionState state { get; private set; } = ARSessionState.None;

        public static Task CheckAvailability()
        {
            state = ARSessionState.Unsupported;
            return Task.CompletedTask;
        }
    }

    public class ARSessionOrigin : MonoBehaviour
    {
        public Camera camera { get; set; }
    }

    public class ARTrackable : MonoBehaviour
    {
        public TrackingState trackingState => TrackingState.None;
    }

    public class ARPlane : ARTrackable { }

    public class ARTrackedImage : ARTrackable
    {
        public XRReferenceImage referenceImage { get; set; }
        public Vector2 size { get; set; }
    }

    public struct ARRaycastHit
    {
        public Pose pose { get; set; }
        public ARTrackable trackable { get; set; }
    }

    /// <summary>The trackables a manager holds: always none here.</summary>
    public class TrackableCollection<T> : IEnumerable<T>
    {
        readonly List<T> m_Items = new List<T>();

        public int count => m_Items.Count;

        public IEnumerator<T> GetEnumerator() => m_Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ARPlaneManager : MonoBehaviour
    {
        public GameObject planePrefab { get; set; }
        public PlaneDetectionMode requestedDetectionMode { get; set; }
        public XRPlaneSubsystem subsystem { get; } = new XRPlaneSubsystem();
        public TrackableCollection<ARPlane> trackables { get; } = new TrackableCollection<ARPlane>();

        public void SetTrackablesActive(bool active)
        {
            foreach (var plane in trackables) plane.gameObject.SetActive(active);
        }
    }

    public class ARTrackedImageManager : MonoBehaviour
    {
        class RuntimeLibrary : IReferenceImageLibrary
        {
            public int count => 0;
        }

        public IReferenceImageLibrary referenceLibrary { get; set; }
        public XRImageTrackingSubsystem subsystem { get; } = new XRImageTrackingSubsystem();

        public void SetTrackablesActive(bool active)
        {
            foreach (var image in trackables) image.gameObject.SetActive(active);
        }
        public XRImageTrackingSubsystemDescriptor descriptor => new XRImageTrackingSubsystemDescriptor { supportsMutableLibrary = true };
        public TrackableCollection<ARTrackedImage> trackables { get; } = new TrackableCollection<ARTrackedImage>();

        /// <summary>
        /// Although descriptor claims support for a mutable library, the library made here is not a
        /// MutableRuntimeReferenceImageLibrary, so a cast to it fails; the package returns a
        /// mutable library when the descriptor says it is supported.
        /// </summary>
        public IReferenceImageLibrary CreateRuntimeLibrary() => new RuntimeLibrary();
    }

    public class ARRaycastManager : MonoBehaviour
    {
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes = TrackableType.All)
        {
            hitResults.Clear();
            return false;
        }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        /// <summary>
        /// Always reports completion, and Complete does nothing; the job system's handle reports
        /// whether its job has finished, and Complete waits for it.
        /// </summary>
        public bool IsCompleted => true;

        public void Complete() { }
    }
}
