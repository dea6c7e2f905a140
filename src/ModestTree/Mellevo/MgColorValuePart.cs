using AdvancedColorPicker;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A colour picker part bound to one value of the colour (Type); a new Type is shown at once.
    /// </summary>
    public abstract class MgColorValuePart<TControl> : MgColorPickerPart<TControl>
    {
        ColorValueType _type;

        public ColorValueType Type
        {
            get => _type;
            set { _type = value; ShowAgain(); }
        }
    }
}
