/*
 * Enumerates a two-way choice between deleting and cancelling.
 */
namespace ModestTree.Common
{
    public enum ChoiceDeleteCancel
    {
        /// <summary>
        /// Implicitly 0, so it is the enum's default value.
        /// </summary>
        Delete,
        Cancel
    }
}
