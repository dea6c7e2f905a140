/*
 * Carries one Pause flag, set at construction, to its receivers.
 */
namespace ModestTree.Common
{
    public class FacadePauseChanged
    {
        public bool Pause;

        public FacadePauseChanged(bool pause)
        {
            this.Pause = pause;
        }
    }
}
