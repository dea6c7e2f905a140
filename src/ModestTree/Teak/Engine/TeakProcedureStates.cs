/*
 * Lists a procedure's progress states, with NotStarted pinned at zero as the default.
 */
namespace ModestTree.Teak.Engine
{
    public enum TeakProcedureStates
    {
        NotStarted = 0,
        InProgress,
        Failed,
        Completed
    }
}
