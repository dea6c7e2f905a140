namespace ModestTree.Dalrelor
{
    // This is used by Unity UI to mask children based off a RecTransform
    public interface IMgMaskable
    {
        /// <summary>
        /// Called when masking must be worked out again after changes.
        /// </summary>
        void RecalculateMasking();
    }
}
