/*
 * Renames a state id throughout a lesson by calling ChangeStateIdInState on the master state and
 * then on each state in States.
 */
namespace ModestTree.Mellevo.Explorer
{
    public static class LessonDataExtensions
    {
        public static void ChangeStateIdInLesson(this LessonData lessonData, StateId oldId, StateId newId)
        {
            lessonData.MasterStateData.ChangeStateIdInState(oldId, newId);

            foreach (var state in lessonData.States)
            {
                state.ChangeStateIdInState(oldId, newId);
            }
        }
    }
}
