namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// What names the activity of an automatic xAPI statement: the state, the selected hit point
    /// or the selected scene object.
    /// </summary>
    public enum XapiAutomaticActivityNameType
    {
        State,
        Hitpoint,
        SceneObject,
    }
}
