/*
 * Maps path-style tag arguments onto the base tag attribute.
 */
namespace ModestTree.Util
{
    public class UiTag2Attribute : UiTagAttribute
    {
        /// <summary>
        /// The last part is passed as the first argument and the remaining parts as the path, so
        /// ("A", "B", "C") becomes "C" plus ["A", "B"]. An empty array throws on the index.
        /// </summary>
        public UiTag2Attribute(params string[] pathParts)
            : base(pathParts[^1], pathParts[..^1])
        {
        }
    }
}
