/*
 * Names the preview screen popup: a done button and its text, content, a hint title and text, four
 * numbered hint toggles, a logo, a slider with fill, and a background image.
 */
namespace ModestTree.UiSchema.PreviewScreenPopup
{
    public static class PreviewScreenPopup
    {
        public const string  GlobalId =  "PreviewScreenPopup";
        public const string  UiKey =  "PreviewScreenPopup@PreviewScreenPopup";
        public const string  btn_Done =  "btn_Done";
        public const string  txt_Done =  "txt_Done";
        public const string  Content =  "Content";
        public const string  HintTitle =  "HintTitle";
        public const string  HintText =  "HintText";
        /// <summary>
        /// HintToggle1 to HintToggle4 are four independent constants. Adding a fifth needs another
        /// const, since nothing here loops over them.
        /// </summary>
        public const string  HintToggle1 =  "HintToggle1";
        public const string  HintToggle2 =  "HintToggle2";
        public const string  HintToggle3 =  "HintToggle3";
        public const string  HintToggle4 =  "HintToggle4";
        public const string  Logo =  "Logo";
        public const string  Slider =  "Slider";
        public const string  Fill =  "Fill";
        public const string  BackgroundImage =  "BackgroundImage";

    }
}
