/*
 * A text graphic contract: the string, font, size and style, best-fit limits, alignment, overflow
 * modes, queries for preferred size, and setters that handle ellipsis.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public interface IMgText : IMgGraphic
    {
        string Text { get; set; }

        bool ResizeTextForBestFit { get; set; }
        int ResizeTextMinSize { get; set; }
        int ResizeTextMaxSize { get; set; }

        Font Font { get; set; }

        int FontSize { get; set; }
        FontStyle FontStyle { get; set; }

        float PreferredHeight { get; }
        float PreferredWidth { get; }

        /// <summary>
        /// A Unit stream: it signals that the rect's dimensions changed but not what the new
        /// dimensions are.
        /// </summary>
        UniRx.IObservableRx<UniRx.Unit> RectTransformDimensionsChanged { get; }

        bool SupportsRichText { get; set; }

        TextAnchor Alignment { get; set; }
        VerticalWrapMode VerticalOverflow { get; set; }
        HorizontalWrapMode HorizontalOverflow { get; set; }

        /// <summary>
        /// height is an optional nullable parameter; leaving it out passes null, not zero.
        /// </summary>
        float GetPreferredWidthForText(
            string text, float? height = null);

        float GetPreferredHeightForText(
            string text, float? width = null);

        /// <summary>
        /// The ellipsis mode is EllipsisMode.HorizontalEnd when the argument is left out.
        /// </summary>
        void SetText(string text, EllipsisMode ellipsisMode
            = EllipsisMode.HorizontalEnd);

        void SetTextWithEllipsis(string text);
    }
}
