/*
 * Each pair of extension methods converts one enum in both directions with a plain numeric cast,
 * so a value keeps its number: Image.Type.Filled, which is 3, becomes the MgImageType with value
 * 3. Nothing checks the value. A member that exists in only one of the two enums turns into an
 * unnamed number rather than an error, so the members must keep the same numbers in both.
 */
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Converts between the Unity UI enums and the MGUI ones; the image and input field enums share their values.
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

        /// <summary>
        /// Inside this namespace, Unity resolves to the program's own ModestTree.Dalrelor.Unity
        /// namespace, not to the engine's UnityEngine.UI.InputField.
        /// </summary>
        public static MgInputFieldTypes.LineType ToMgui(this Unity.InputField.LineType value)
        {
            return (MgInputFieldTypes.LineType)value;
        }

        public static Unity.InputField.LineType ToUgui(this MgInputFieldTypes.LineType value)
        {
            return (Unity.InputField.LineType)value;
        }

        public static MgInputFieldTypes.InputType ToMgui(this Unity.InputField.InputType value)
        {
            return (MgInputFieldTypes.InputType)value;
        }

        public static Unity.InputField.InputType ToUgui(this MgInputFieldTypes.InputType value)
        {
            return (Unity.InputField.InputType)value;
        }

        public static MgInputFieldTypes.CharacterValidation ToMgui(this Unity.InputField.CharacterValidation value)
        {
            return (MgInputFieldTypes.CharacterValidation)value;
        }

        public static Unity.InputField.CharacterValidation ToUgui(this MgInputFieldTypes.CharacterValidation value)
        {
            return (Unity.InputField.CharacterValidation)value;
        }
    }
}
