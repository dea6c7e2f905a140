namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Verbs of the lesson's xAPI statements as they are saved: by their id (an IRI), whose last
    /// segment is the name shown.
    /// </summary>
    public static class XapiStatementDataHelper
    {
        const string AdlVerbsPrefix = "http://adlnet.gov/expapi/verbs/";

        public static XapiVerb GetVerbFromId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            var trimmed = id.TrimEnd('/');
            return new XapiVerb(trimmed.Substring(trimmed.LastIndexOf('/') + 1), id);
        }

        /// <summary>
        /// Saves before version 235 named the verb by an enum member (e.g. "Completed"), one of the
        /// ADL verbs.
        /// </summary>
        public static class Legacy
        {
            public static XapiVerb GetVerbFromEnum(string enumName)
            {
                if (string.IsNullOrEmpty(enumName))
                {
                    return null;
                }

                var name = enumName.ToLowerInvariant();
                return new XapiVerb(name, AdlVerbsPrefix + name);
            }
        }
    }
}
