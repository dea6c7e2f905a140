namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The description of an automatic xAPI statement: the text of its settings, or one made from
    /// the state it was sent in.
    /// </summary>
    public enum XapiAutomaticDescriptionType
    {
        Custom,
        State,
    }
}
