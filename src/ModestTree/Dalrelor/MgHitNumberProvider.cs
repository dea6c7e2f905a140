namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Carried by a raycast request beside the hit it came from; nothing reads numbers from it
    /// yet.
    /// </summary>
    public class MgHitNumberProvider
    {
    }
}
