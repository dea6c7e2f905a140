namespace ModestTree.Frontend
{
    /// <summary>
    /// One selectable language: Name is what gets applied to the project, DisplayName is what the
    /// dropdown shows.
    /// </summary>
    public class LanguageEntry
    {
        const string FullSupportText = "Full Support";
        const string PartialSupportText = "Partial Support";
        /// <summary>
        /// Unknown support shows no label at all.
        /// </summary>
        const string UnknownSupportText = "";

        public string Name;
        public string DisplayName;
        public LanguageSupportLevel SupportLevel;

        public enum LanguageSupportLevel
        {
            Full,
            Partial,
            Unknown,
            /// <summary>
            /// A project's common language.
            /// </summary>
            Preferred = Full,
            /// <summary>
            /// A language of the project outside its common languages.
            /// </summary>
            Secondary = Partial,
            CloudOnly = Partial,
            /// <summary>
            /// A language of a local project, whose support is not known.
            /// </summary>
            Unsupported = Unknown
        }

        public string GetSupportLevelText()
        {
            switch (SupportLevel)
            {
                case LanguageSupportLevel.Full:
                    return FullSupportText;
                case LanguageSupportLevel.Partial:
                    return PartialSupportText;
                default:
                    return UnknownSupportText;
            }
        }
    }
}
