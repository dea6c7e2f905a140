/*
 * An immutable pair of a verb's display name and id, set once in the constructor and exposed
 * read-only.
 */
namespace ModestTree.Mellevo.Explorer
{
    public class XapiVerb
    {
        private readonly string _displayName;
        private readonly string _id;

        public XapiVerb(string displayName, string id)
        {
            _displayName = displayName;
            _id = id;
        }

        public string DisplayName => _displayName;
        public string Id => _id;
    }
}
