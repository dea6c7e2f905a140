/*
 * Holds the short ids that tag explorer network messages. Most share a name with a message class,
 * and both peers must use the same numbers for each kind of message.
 */
namespace ModestTree.Mellevo.Explorer
{
    public class MessageTypes
    {
        public const short FullState = 48;
        public const short PlayerUpdate = 49;
        public const short ExCommand = 50;
        public const short SceneObjectUpdate = 51;
        public const short DrawShapeMoveUpdate = 52;
        public const short AuthChallenge = 53;
        public const short AuthResponse = 54;
        public const short Startup = 55;
        public const short DrawFragment = 56;
        public const short PlayerSettingsUpdate = 57;
        public const short Disconnect = 60;
    }
}
