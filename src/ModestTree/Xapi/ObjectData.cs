namespace ModestTree.Xapi
{
    /// <summary>
    /// Base for anything that can sit in a statement's object field.
    /// </summary>
    public abstract class ObjectData
    {
        /// <summary>
        /// This is optional, except for sub-statements (objectType: "SubStatement"), statement refs (objectType: "StatementRef")
        /// and agents/anonymous groups (objectType: "Agent" or objectType: "Group"). LRSs can disambiguate objects without this.
        /// </summary>
        public string ObjectType;
    }
}
