using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Converts between the Unity UI enums and the MGUI ones; the image enums share their values.
    /// </summary>
    public static class MgConversions
    {
        public static MgImageFillMethod ToMgui(this Image.FillMethod value)
        {
            return (MgImageFillMethod)value;
        }

        public static Image.FillMethod ToUgui(this MgImageFillMethod value)
        {
            return (Image.FillMethod)value;
        }

        public static MgImageType ToMgui(this Image.Type value)
        {
            return (MgImageType)value;
        }

        public static Image.Type ToUgui(this MgImageType value)
        {
            return (Image.Type)value;
        }
    }
}
