/*
 * Groups the controls of a camera and movement settings panel: three dropdowns for input and
 * camera types, a lock toggle, numeric settings, and a nav-area drop target. Each numeric setting
 * is shown twice, once as an MgInputField and once as an MgSlider. Both controls of a setting are
 * tagged with UiTag2 from the same base name: the input field adds _inpt and InputField_Input, and
 * the slider adds _sldr and Slider. The class has no methods, so it does nothing itself to keep a
 * field and its slider in step.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class CameraSettingsView : UiView
    {
        public MgDropdown DefaultInputType;
        public MgDropdown StandardCameraType;
        public MgDropdown TouchCameraType;

        public MgToggle LockCameraTypeToggle;

        /// <summary>
        /// Every setting from here down to Width follows one pattern. The input field's first tag
        /// is the setting name plus _inpt and its second tag is InputField_Input. The slider's
        /// first tag is the name plus _sldr and its second tag is Slider. A new setting needs both
        /// fields tagged this way.
        /// </summary>
        [UiTag2("CameraNearClip_inpt", "InputField_Input")]
        public MgInputField CameraNearClip_inpt;
        [UiTag2("CameraNearClip_sldr", "Slider")]
        public MgSlider CameraNearClip_sldr;
        [UiTag2("CameraFarClip_inpt", "InputField_Input")]
        public MgInputField CameraFarClip_inpt;
        [UiTag2("CameraFarClip_sldr", "Slider")]
        public MgSlider CameraFarClip_sldr;

        [UiTag2("CameraPanSpeed_inpt", "InputField_Input")]
        public MgInputField CameraPanSpeed_inpt;
        [UiTag2("CameraPanSpeed_sldr", "Slider")]
        public MgSlider CameraPanSpeed_sldr;
        [UiTag2("CameraRotateSpeed_inpt", "InputField_Input")]
        public MgInputField CameraRotateSpeed_inpt;
        [UiTag2("CameraRotateSpeed_sldr", "Slider")]
        public MgSlider CameraRotateSpeed_sldr;
        [UiTag2("CameraZoomSpeed_inpt", "InputField_Input")]
        public MgInputField CameraZoomSpeed_inpt;
        [UiTag2("CameraZoomSpeed_sldr", "Slider")]
        public MgSlider CameraZoomSpeed_sldr;

        [UiTag2("MoveSpeed_inpt", "InputField_Input")]
        public MgInputField MoveSpeed_inpt;
        [UiTag2("MoveSpeed_sldr", "Slider")]
        public MgSlider MoveSpeed_sldr;
        [UiTag2("Sensitivity_inpt", "InputField_Input")]
        public MgInputField Sensitivity_inpt;
        [UiTag2("Sensitivity_sldr", "Slider")]
        public MgSlider Sensitivity_sldr;

        /// <summary>
        /// These are the mobile counterparts of the MoveSpeed and Sensitivity pairs above. They are
        /// tagged with the same pattern, with a Mobile prefix on the names.
        /// </summary>
        [UiTag2("MobileMoveSpeed_inpt", "InputField_Input")]
        public MgInputField MobileMoveSpeed_inpt;
        [UiTag2("MobileMoveSpeed_sldr", "Slider")]
        public MgSlider MobileMoveSpeed_sldr;
        [UiTag2("MobileSensitivity_inpt", "InputField_Input")]
        public MgInputField MobileSensitivity_inpt;
        [UiTag2("MobileSensitivity_sldr", "Slider")]
        public MgSlider MobileSensitivity_sldr;

        [UiTag2("Height_inpt", "InputField_Input")]
        public MgInputField Height_inpt;
        [UiTag2("Height_sldr", "Slider")]
        public MgSlider Height_sldr;
        [UiTag2("CrouchHeight_inpt", "InputField_Input")]
        public MgInputField CrouchHeight_inpt;
        [UiTag2("CrouchHeight_sldr", "Slider")]
        public MgSlider CrouchHeight_sldr;
        [UiTag2("Width_inpt", "InputField_Input")]
        public MgInputField Width_inpt;
        [UiTag2("Width_sldr", "Slider")]
        public MgSlider Width_sldr;

        /// <summary>
        /// The button and the text below share the first tag NavArea_drpTarget. The button is
        /// tagged RemoveButton and the text is tagged Content, the same pair of second names that
        /// ModelSettingsRowView uses for its drop targets.
        /// </summary>
        [UiTag2("NavArea_drpTarget", "RemoveButton")]
        public MgButton NavArea_drpTarget;
        [UiTag2("NavArea_drpTarget", "Content")]
        public MgText NavAreaDroptargetTxt;

    }
}
