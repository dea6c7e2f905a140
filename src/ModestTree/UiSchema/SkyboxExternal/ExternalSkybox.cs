/*
 * String constants for the ExternalSkybox entry, with key SkyboxExternal@ExternalSkybox. The key
 * prefix is the namespace, SkyboxExternal, whose words run in reverse order to the class name.
 * Entry values equal their identifiers and mix prefixed names (clr_, btn_, txt_, img_, ipt_) with
 * unprefixed ones, so no single prefix finds all of a kind.
 */
namespace ModestTree.UiSchema.SkyboxExternal
{
    public static class ExternalSkybox
    {
        public const string GlobalId = "ExternalSkybox";
        public const string UiKey = "SkyboxExternal@ExternalSkybox";
        public const string clr_textHighlightColor = "clr_textHighlightColor";
        public const string clr_textNormalColor = "clr_textNormalColor";
        public const string btn_Cancel = "btn_Cancel";
        /// <summary>
        /// Eight default-background names: six in up, down, front, back, left, right order, then
        /// panoramic and video.
        /// </summary>
        public const string UpDefaultBackground = "UpDefaultBackground";
        public const string DownDefaultBackground = "DownDefaultBackground";
        public const string FrontDefaultBackground = "FrontDefaultBackground";
        public const string BackDefaultBackground = "BackDefaultBackground";
        public const string LeftDefaultBackground = "LeftDefaultBackground";
        public const string RightDefaultBackground = "RightDefaultBackground";
        public const string PanoramicDefaultBackground = "PanoramicDefaultBackground";
        public const string VideoDefaultBackground = "VideoDefaultBackground";
        public const string tab_selection = "tab_selection";
        /// <summary>
        /// The Generated names form their own group of nine entries, from GeneratedImport to
        /// GeneratedName.
        /// </summary>
        public const string GeneratedImport = "GeneratedImport";
        public const string GeneratedPreview = "GeneratedPreview";
        public const string GeneratedPreviewText = "GeneratedPreviewText";
        public const string GeneratedColorTop = "GeneratedColorTop";
        public const string GeneratedColorBottom = "GeneratedColorBottom";
        public const string GeneratedType = "GeneratedType";
        public const string GeneratedCornerPanel = "GeneratedCornerPanel";
        public const string GeneratedCorner = "GeneratedCorner";
        public const string GeneratedName = "GeneratedName";
        public const string btn_ImportCubemap = "btn_ImportCubemap";
        /// <summary>
        /// Six txt_/img_ pairs follow the order left, right, up, down, front, back, which differs
        /// from the order of the default-background names above.
        /// </summary>
        public const string txt_left = "txt_left";
        public const string img_left = "img_left";
        public const string txt_right = "txt_right";
        public const string img_right = "img_right";
        public const string txt_up = "txt_up";
        public const string img_up = "img_up";
        public const string txt_down = "txt_down";
        public const string img_down = "img_down";
        public const string txt_front = "txt_front";
        public const string img_front = "img_front";
        public const string txt_back = "txt_back";
        public const string img_back = "img_back";
        public const string ipt_cubemap = "ipt_cubemap";
        /// <summary>
        /// The panorama and video sections each have instruction names, an import button, an img_
        /// name and an ipt_ name; video adds VideoDefaultImage.
        /// </summary>
        public const string PanoramaInstructionText = "PanoramaInstructionText";
        public const string PanoramaInstructionImage = "PanoramaInstructionImage";
        public const string btn_ImportPanorama = "btn_ImportPanorama";
        public const string img_panorama = "img_panorama";
        public const string ipt_panorama = "ipt_panorama";
        public const string VideoInstructionImage = "VideoInstructionImage";
        public const string VideoInstructionText = "VideoInstructionText";
        public const string VideoDefaultImage = "VideoDefaultImage";
        public const string btn_ImportVideo = "btn_ImportVideo";
        public const string img_video = "img_video";
        public const string ipt_video = "ipt_video";
    }
}
