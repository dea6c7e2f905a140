/*
 * GoBack does nothing, so callers can invoke it without leaving the scene.
 */
namespace ModestTree.Mellevo.Platform
{
    public class MockPlatformActions : IPlatformActions
    {
        public void GoBack()
        {
        }
    }
}
