/*
 * Wires the xAPI module into a Zenject container, supplies an IXapiProtocol that answers every
 * request without network traffic, and turns HTTP status codes from an LRS into XapiResponseCodes
 * values. XapiInstaller binds the manager and the launch-URL helper as singletons. It also
 * registers a serializer, with a name and an integer identifier, for each xAPI data type and enum.
 * MockXapiProtocol returns tasks that are already completed, so awaiting them never blocks.
 * XapiHelper holds no state; its one static method classifies a status code and logs any value it
 * does not know.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ModestTree.Util;

namespace ModestTree.Xapi
{
#region Helpers

    /// <summary>
    /// Zenject installer that registers the xAPI module's services and serializers in the container
    /// it is installed into.
    /// </summary>
    public class XapiInstaller : Zenject.Installer<XapiInstaller>
    {
        public override void InstallBindings()
        {
            // BindInterfacesAndSelfTo with AsSingle makes one shared XapiManager resolvable both
            // by its concrete type and by each interface it implements. The same holds for
            // XapiLaunchUrlHelper, so every consumer shares its cached parameter dictionary.
            Container.BindInterfacesAndSelfTo<XapiManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<XapiLaunchUrlHelper>().AsSingle();

            // Each data type is paired with its nested Serializer class, a type name and an
            // integer identifier; the names and the identifiers in this list are all distinct from
            // one another.
            Container.InstallSerializer<ActivityData, ActivityData.Serializer>("ActivityData", 527082017);
            Container.InstallSerializer<ActorData, ActorData.Serializer>("ActorData", 311734203);
            Container.InstallSerializer<ActorData.ActorAccountData, ActorData.ActorAccountData.Serializer>("ActorAccountData", 145991594);
            Container.InstallSerializer<AttachmentData, AttachmentData.Serializer>("AttachmentData", 855332671);
            Container.InstallSerializer<ContextData, ContextData.Serializer>("ContextData", 282733381);
            Container.InstallSerializer<InteractionActivityData, InteractionActivityData.Serializer>("InteractionActivityData", 999500262);
            Container.InstallSerializer<InteractionComponentData, InteractionComponentData.Serializer>("InteractionComponentData", 811666443);
            Container.InstallSerializer<ResultData, ResultData.Serializer>("ResultData", 459920244);
            Container.InstallSerializer<ResultData.ScoreData, ResultData.ScoreData.Serializer>("ScoreData", 862408506);
            Container.InstallSerializer<StatementData, StatementData.Serializer>("StatementData", 588596374);
            Container.InstallSerializer<StatementRefData, StatementRefData.Serializer>("StatementRefData", 334601770);
            Container.InstallSerializer<VerbData, VerbData.Serializer>("VerbData", 983012167);
            // The two nested enums go through InstallSerializerEnum, which takes no serializer
            // type argument.
            Container.InstallSerializerEnum<ActorData.ActorTypes>("ActorData.ActorTypes", 442491737);
            Container.InstallSerializerEnum<ActorData.IfiTypes>("ActorData.IfiTypes", 286889516);
        }

        /// <summary>
        /// InstallBindings does not call this. Its body only constructs one instance of each closed
        /// generic serializer type (primitive serializers for the two enums, list serializers for
        /// five data types) so that these instantiations appear in code; the instances are
        /// discarded at once.
        /// </summary>
        [Preserve]
        public void PreserveHack()
        {
            new ModestTree.Util.PrimitiveSerializer<ActorData.ActorTypes> ();
            new ModestTree.Util.PrimitiveSerializer<ActorData.IfiTypes> ();
            new ModestTree.Util.ListSerializer<ActorData> ();
            new ModestTree.Util.ListSerializer<ActivityData> ();
            new ModestTree.Util.ListSerializer<InteractionComponentData> ();
            new ModestTree.Util.ListSerializer<ActorData.ActorAccountData> ();
            new ModestTree.Util.ListSerializer<AttachmentData> ();
        }
    }

#endregion
#region Xapi Protocol

    /// <summary>
    /// Xapi protocol stub implementing IXapiProtocol
    /// </summary>
    public class MockXapiProtocol : IXapiProtocol
    {
        /// <summary>
        /// Every request method of this stub ignores its arguments, including the cancellation
        /// token, and returns a completed task whose Response is NotSupportedByImplementation.
        /// Awaiting code therefore continues immediately and sees that code rather than a network
        /// error.
        /// </summary>
        public Task<GetStatementsLrsResponse> GetStatements(StatementQueryData query, CancellationToken token)
        {
            return Task.FromResult(new GetStatementsLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetStatementsLrsResponse> GetMoreStatements(String moreIrl, CancellationToken token)
        {
            return Task.FromResult(new GetStatementsLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<SendStatementsLrsResponse> SendStatements(List<StatementData> statementDataList, CancellationToken token)
        {
            return Task.FromResult(new SendStatementsLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        /// <summary>
        /// Accepts any configuration, even null, and completes at once without storing it, so later
        /// requests still report NotSupportedByImplementation.
        /// </summary>
        public Task SetLrsConfiguration(LrsConfigData lrsConfigData, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is stored, so there is nothing to clear.
        /// </summary>
        public void ClearLrsConfiguration()
        {
        }

        /// <summary>
        /// The state, activity-profile and agent-profile methods share one shape: sends yield
        /// SendResourceLrsResponse, gets yield GetResourceLrsResponse and deletes yield
        /// DeleteResourceLrsResponse, each with only Response set and every other field left at its
        /// default.
        /// </summary>
        public Task<SendResourceLrsResponse> SendStateResource(Byte[] data, String contentType, StateRequestData requestData, XapiHttpMethods method, Dictionary<String, String> customHeaders, CancellationToken token)
        {
            return Task.FromResult(new SendResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetResourceLrsResponse> GetStateResource(StateRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            return Task.FromResult(new GetResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<DeleteResourceLrsResponse> DeleteStateResource(StateRequestData requestData, Dictionary<String, String> customHeaders, CancellationToken token)
        {
            return Task.FromResult(new DeleteResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<SendResourceLrsResponse> SendActivityProfileResource(Byte[] data, String contentType, ActivityProfileRequestData requestData, XapiHttpMethods method, Dictionary<String, String> customHeaders, CancellationToken token)
        {
            return Task.FromResult(new SendResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetResourceLrsResponse> GetActivityProfileResource(ActivityProfileRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            return Task.FromResult(new GetResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<DeleteResourceLrsResponse> DeleteActivityProfileResource(ActivityProfileRequestData requestData, Dictionary<String, String> customHeaders, CancellationToken token)
        {
            return Task.FromResult(new DeleteResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<SendResourceLrsResponse> SendAgentProfileResource(Byte[] data, String contentType, AgentProfileRequestData requestData, XapiHttpMethods method, Dictionary<String, String> customHeaders, CancellationToken token)
        {
            return Task.FromResult(new SendResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetResourceLrsResponse> GetAgentProfileResource(AgentProfileRequestData requestData, XapiHttpMethods method, CancellationToken token)
        {
            return Task.FromResult(new GetResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<DeleteResourceLrsResponse> DeleteAgentProfileResource(AgentProfileRequestData requestData, Dictionary<String, String> customHeaders, CancellationToken token)
        {
            return Task.FromResult(new DeleteResourceLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetAgentsLrsResponse> GetAgentsResource(AgentsRequestData requestData, CancellationToken token)
        {
            return Task.FromResult(new GetAgentsLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetActivitiesLrsResponse> GetActivitiesResource(ActivitiesRequestData requestData, CancellationToken token)
        {
            return Task.FromResult(new GetActivitiesLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }

        public Task<GetAboutLrsResponse> GetAboutResource(CancellationToken token)
        {
            return Task.FromResult(new GetAboutLrsResponse() {
                Response = XapiResponseCodes.NotSupportedByImplementation
            });
        }
    }

#endregion
#region Helpers

    public class XapiHelper
    {
        /// <summary>
        /// Maps the ten listed HTTP error statuses onto XapiResponseCodes; for example 409 gives
        /// Conflict and 429 gives TooManyRequests.
        /// </summary>
        public static XapiResponseCodes ParseXapiHttpErrorCode (long httpErrorCode)
        {
            switch (httpErrorCode) {
                case 400:
                    return XapiResponseCodes.BadRequest;
                case 401:
                    return XapiResponseCodes.Unauthorized;
                case 403:
                    return XapiResponseCodes.Forbidden;
                case 404:
                    return XapiResponseCodes.NotFound;
                case 409:
                    return XapiResponseCodes.Conflict;
                case 412:
                    return XapiResponseCodes.PreconditionFailed;
                case 413:
                    return XapiResponseCodes.RequestEntityTooLarge;
                case 429:
                    return XapiResponseCodes.TooManyRequests;
                case 500:
                    return XapiResponseCodes.InternalServerError;
                case 503:
                    return XapiResponseCodes.ServiceUnavailable;
                // Any other value, whether a success code such as 200 or an unlisted error such as
                // 502, logs a warning and yields UnknownError.
                default:
                    Log.Warn (String.Format("Unknown HTTP response code expected from LRS: '{0}'", httpErrorCode));
                    return XapiResponseCodes.UnknownError;
            }
        }
    }
#endregion
}
