using System;
using System.Globalization;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds the input field on its object to a colour picker's colour as hex digits (RRGGBB, with
    /// AA after them when DisplayAlpha is set, behind a '#' when DisplayHashtag is set). Typed text
    /// sets the colour when it has the digits AcceptedInput asks for; a leading '#' may be typed.
    /// </summary>
    public class MgColorHexField : MgColorPickerPart<IMgInputField>
    {
        public enum HexfieldType
        {
            RGB,
            RGBA,
        }

        public bool DisplayAlpha { get; set; }
        public bool DisplayHashtag { get; set; }
        public HexfieldType AcceptedInput { get; set; }

        protected override IDisposable BindControl()
        {
            return Control.ValueChangeStream.Subscribe(OnTextChanged);
        }

        void OnTextChanged(string text)
        {
            var digits = text.TrimStart('#');
            var length = AcceptedInput == HexfieldType.RGBA ? 8 : 6;
            if (digits.Length != length
                || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                return;
            }
            if (length == 6)
            {
                value = (value << 8) | (uint)Mathf.RoundToInt(Picker.CurrentColor.a * 255);
            }
            SetColor(new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value));
        }

        protected override void Show(Color color)
        {
            Color32 bytes = color;
            var text = bytes.r.ToString("X2") + bytes.g.ToString("X2") + bytes.b.ToString("X2")
                + (DisplayAlpha ? bytes.a.ToString("X2") : "");
            Control.Text = DisplayHashtag ? "#" + text : text;
        }
    }
}
