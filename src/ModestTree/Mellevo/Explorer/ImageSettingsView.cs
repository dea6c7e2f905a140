/*
 * Holds the controls of an image settings panel: root, save and cancel buttons, a spinner, width
 * and height fields, an image placeholder and nested crop controls. Five of these members are
 * exposed through IMediaSettingsView, which VideoSettingsView implements too, so code written
 * against that interface can drive either panel's root, buttons and spinner. The size fields, the
 * placeholder and the crop controls are reachable only through the concrete class.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ImageSettingsView : UiView, IMediaSettingsView
    {
        public MgControl Root;
        public MgButton SaveButton;
        public MgButton CancelButton;
        [UiTag("Spinner")]
        public MgControl SpinnerPanel;
        /// <summary>
        /// Tagged under the same Spinner name as SpinnerPanel, with SpinnerImage as the second
        /// name.
        /// </summary>
        [UiTag2("Spinner", "SpinnerImage")]
        public MgImage SpinnerImage;

        [UiTag2("WidthInputField", "InputField_Input")]
        public MgInputField WidthInputField;
        [UiTag2("HeightInputField", "InputField_Input")]
        public MgInputField HeightInputField;
        [UiTag("ImageAndCropGridPlaceholder")]
        public MgControl ImagePlaceholder;
        public CropControlsView CropControlsView;


        /// <summary>
        /// These are explicit interface implementations that return the concrete fields as their Mg
        /// interface types. They are visible only through an IMediaSettingsView reference, not on
        /// an ImageSettingsView variable.
        /// </summary>
        IMgControl IMediaSettingsView.Root { get { return this.Root; } }
        IMgButton IMediaSettingsView.SaveButton { get { return this.SaveButton; } }
        IMgButton IMediaSettingsView.CancelButton { get { return this.CancelButton; } }
        IMgControl IMediaSettingsView.SpinnerPanel { get { return this.SpinnerPanel; } }
        IMgImage IMediaSettingsView.SpinnerImage { get { return this.SpinnerImage; } }
    }
}
