namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The frontend's popup layout values: a popup's close button sits this far inside the popup's
    /// edge.
    /// </summary>
    public static class CloseConfirmationPopup
    {
        public const float DEFAULT_VALUE_OFFSET_FROM_POPUP = 10;
    }
}
