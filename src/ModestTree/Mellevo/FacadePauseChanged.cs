/*
 * Message holding one public pause flag, set by its constructor.
 */
namespace ModestTree.Mellevo
{
    public class FacadePauseChanged
    {
        public FacadePauseChanged(bool pause)
        {
            Pause = pause;
        }

        public bool Pause;
    }

}
