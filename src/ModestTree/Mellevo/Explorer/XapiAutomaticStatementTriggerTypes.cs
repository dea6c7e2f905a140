namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// When an automatic xAPI statement is sent: on entering or leaving a state, or on selecting a
    /// scene object or a hit point.
    /// </summary>
    public enum XapiAutomaticStatementTriggerTypes
    {
        StateEnter,
        StateExit,
        ItemSelection,
        HitpointSelection,
    }
}
