/*
 * Registers with the Zenject container a serializer for each multiplayer message and data type,
 * plus enum serializers for CommandTypes and MessageType, so these types can be written and read
 * by the shared serialization system. Each call pairs a type with its serializer class, a string
 * name matching the type name, and an integer.
 */
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerMultiplayerDataSerializationInstaller : Installer<ExplorerMultiplayerDataSerializationInstaller>
    {
        public override void InstallBindings()
        {
            // The first seventeen calls register classes with nested serializers; a type missing
            // from this list gets no serializer from this installer.
            Container.InstallSerializer<PlayerState, PlayerState.Serializer>("PlayerState", 336547888);
            Container.InstallSerializer<SceneObjectNetworkChangeData, SceneObjectNetworkChangeData.Serializer>("SceneObjectNetworkChangeData", 465658242);
            Container.InstallSerializer<StateNetworkChangeData, StateNetworkChangeData.Serializer>("StateNetworkChangeData", 46548634);
            // NetworkStateData and NetworkSceneObjectChangeData register their nested
            // NetworkSerializer classes rather than a class named Serializer.
            Container.InstallSerializer<NetworkStateData, NetworkStateData.NetworkSerializer>("NetworkStateData", 456465486);
            Container.InstallSerializer<NetworkSceneObjectChangeData, NetworkSceneObjectChangeData.NetworkSerializer>("NetworkSceneObjectChangeData", 214546665);
            Container.InstallSerializer<ActionCommandData, ActionCommandData.Serializer>("ActionCommandData", 428946432);
            Container.InstallSerializer<AuthChallengeMessage, AuthChallengeMessage.Serializer>("AuthChallengeMessage", 484912158);
            Container.InstallSerializer<AuthResponseMessage, AuthResponseMessage.Serializer>("AuthResponseMessage", 464888567);
            Container.InstallSerializer<CommandMessage, CommandMessage.Serializer>("CommandMessage", 987645158);
            Container.InstallSerializer<DisconnectMessage, DisconnectMessage.Serializer>("DisconnectMessage", 775423698);
            Container.InstallSerializer<FullStateMessage, FullStateMessage.Serializer>("FullStateMessage", 968746548);
            // Message.Serializer is internal, which this registration can reach because internal
            // grants access within the assembly.
            Container.InstallSerializer<Message, Message.Serializer>("Message", 789994713);
            Container.InstallSerializer<PlayerStateMessage, PlayerStateMessage.Serializer>("PlayerStateMessage", 335457899);
            Container.InstallSerializer<SceneObjectUpdateMessage, SceneObjectUpdateMessage.Serializer>("SceneObjectUpdateMessage", 501548765);
            Container.InstallSerializer<StartupMessage, StartupMessage.Serializer>("StartupMessage", 556779900);
            Container.InstallSerializer<UserMessage, UserMessage.Serializer>("UserMessage", 745960009);
            Container.InstallSerializer<UserMuteMessage, UserMuteMessage.Serializer>("UserMuteMessage", 745522299);
            // Enums use InstallSerializerEnum and need no serializer class.
            Container.InstallSerializerEnum<CommandTypes>("CommandTypes", 645832171);
            Container.InstallSerializerEnum<MessageType>("MessageType", 789454662);
        }
    }
}
