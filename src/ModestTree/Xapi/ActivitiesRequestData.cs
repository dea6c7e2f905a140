namespace ModestTree.Xapi
{
    /// <summary>
    /// Parameter of the activities resource: the id of the activity whose full definition is
    /// wanted.
    /// </summary>
    public class ActivitiesRequestData
    {
        public string ActivityId;
    }
}
