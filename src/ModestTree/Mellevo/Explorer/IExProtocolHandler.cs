/*
 * Declares the callbacks for explorer protocol events: connection changes, errors, slide, lesson
 * and presenter changes, and full state updates.
 */
namespace ModestTree.Mellevo.Explorer
{
    public interface IExProtocolHandler
    {
        void OnConnected();
        void OnDisconnected();
        void OnError(string message);
        void OnSlideChanged(string name);
        void OnLessonChanged(string name);
        void OnPresenterChanged(string username);
        void OnStateUpdate(FullStateMessage newState);
    }
}
