// Stand-in of the VR toolkit add-on (namespace VRTK): the SDK manager, device finder and SDK bridge.
// No VR SDK or device is here: no setup ever loads, and the finder finds no headset or controller.
using System;
using UnityEngine;

namespace VRTK
{
    public class VRTK_SDKSetup : MonoBehaviour
    {
    }

    public class VRTK_SDKManager : MonoBehaviour
    {
        public class LoadedSetupChangeEventArgs : EventArgs
        {
        }

        public delegate void LoadedSetupChangeEventHandler(VRTK_SDKManager sender, LoadedSetupChangeEventArgs e);
        public delegate void UnloadSetupEventHandler(VRTK_SDKManager sender);

        public static event LoadedSetupChangeEventHandler StaticLoadedSetupChanged;
        public static event UnloadSetupEventHandler StaticUnloadSetup;

        static VRTK_SDKManager _instance;

        public static VRTK_SDKManager instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<VRTK_SDKManager>();
                    if (_instance == null)
                    {
                        _instance = new GameObject("[VRTK_SDKManager]").AddComponent<VRTK_SDKManager>();
                    }
                }
                return _instance;
            }
        }

        public VRTK_SDKSetup loadedSetup { get; private set; }

        /// <summary>
        /// There is no SDK setup to try, so none loads and no event is raised.
        /// </summary>
        public void TryLoadSDKSetupFromList(bool tryUseLastLoadedSetup = true)
        {
        }
    }

    public abstract class SDK_BaseController
    {
        public enum ControllerHand
        {
            None,
            Left,
            Right,
        }

        public enum ControllerElements
        {
            AttachPoint,
            Trigger,
            GripLeft,
            GripRight,
            Touchpad,
            ButtonOne,
            ButtonTwo,
            SystemMenu,
            StartMenu,
            Body,
        }
    }

    public static class VRTK_DeviceFinder
    {
        public enum Headsets
        {
            Unknown,
            Vive,
        }

        public static Transform HeadsetTransform()
        {
            return null;
        }

        public static GameObject GetControllerLeftHand(bool getActual = false)
        {
            return null;
        }

        public static GameObject GetControllerRightHand(bool getActual = false)
        {
            return null;
        }

        public static GameObject GetModelAliasController(GameObject givenController)
        {
            return null;
        }

        public static SDK_BaseController.ControllerHand GetControllerHand(GameObject controller)
        {
            return SDK_BaseController.ControllerHand.None;
        }

        /// <summary>
        /// uint.MaxValue is the index of no tracked device.
        /// </summary>
        public static uint GetControllerIndex(GameObject controller)
        {
            return uint.MaxValue;
        }

        /// <summary>
        /// The summary flag is ignored and Unknown always comes back, unlike VRTK, where it chooses
        /// between the headset's general family and its exact model.
        /// </summary>
        public static Headsets GetHeadsetType(bool summary = false)
        {
            return Headsets.Unknown;
        }
    }

    public static class VRTK_SDK_Bridge
    {
        public static string GetControllerElementPath(SDK_BaseController.ControllerElements element, SDK_BaseController.ControllerHand hand, bool fullPath = false)
        {
            return null;
        }
    }
}
