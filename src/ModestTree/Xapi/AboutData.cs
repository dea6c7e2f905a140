using System.Collections.Generic;

namespace ModestTree.Xapi
{
    /// <summary>
    /// What the store's about resource tells: the xAPI versions it supports and its extensions;
    /// either stays null when the store leaves it out.
    /// </summary>
    public class AboutData
    {
        public List<string> SupportedVersions;
        public Dictionary<string, object> Extensions;
    }
}
