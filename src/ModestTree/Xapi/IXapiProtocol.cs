/*
 * Declares the transport that XapiManager hands every LRS call to: setting and clearing the
 * connection, sending and querying statements, reading, writing and deleting state, activity
 * profile and agent profile documents, and the agents, activities and about lookups. Each network
 * operation is asynchronous and takes a CancellationToken. Document writes take raw bytes, a
 * content type, an explicit HTTP method and optional extra headers, so the caller picks create,
 * overwrite or merge through the method and headers rather than through separate calls.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Xapi
{
    public interface IXapiProtocol
    {
        Task SetLrsConfiguration(LrsConfigData lrsConfigData, CancellationToken token);
        void ClearLrsConfiguration();
        Task<SendStatementsLrsResponse> SendStatements(List<StatementData> statementDataList, CancellationToken token);
        Task<GetStatementsLrsResponse> GetStatements(StatementQueryData query, CancellationToken token);
        /// <summary>
        /// moreIrl comes from an earlier response's MoreIrl; XapiManager.GetStatements keeps
        /// calling this until that value is null or empty or a page fails.
        /// </summary>
        Task<GetStatementsLrsResponse> GetMoreStatements(string moreIrl, CancellationToken token);
        /// <summary>
        /// XapiManager passes Put or Post as the method, and may pass null customHeaders when it
        /// has no If-Match value to send.
        /// </summary>
        Task<SendResourceLrsResponse> SendStateResource(byte[] data, string contentType, StateRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token);
        /// <summary>
        /// XapiManager passes Get, or Head when only metadata is wanted.
        /// </summary>
        Task<GetResourceLrsResponse> GetStateResource(StateRequestData requestData, XapiHttpMethods method, CancellationToken token);
        Task<DeleteResourceLrsResponse> DeleteStateResource(StateRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token);
        Task<SendResourceLrsResponse> SendActivityProfileResource(byte[] data, string contentType, ActivityProfileRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token);
        Task<GetResourceLrsResponse> GetActivityProfileResource(ActivityProfileRequestData requestData, XapiHttpMethods method, CancellationToken token);
        Task<DeleteResourceLrsResponse> DeleteActivityProfileResource(ActivityProfileRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token);
        Task<SendResourceLrsResponse> SendAgentProfileResource(byte[] data, string contentType, AgentProfileRequestData requestData, XapiHttpMethods method, Dictionary<string, string> customHeaders, CancellationToken token);
        Task<GetResourceLrsResponse> GetAgentProfileResource(AgentProfileRequestData requestData, XapiHttpMethods method, CancellationToken token);
        Task<DeleteResourceLrsResponse> DeleteAgentProfileResource(AgentProfileRequestData requestData, Dictionary<string, string> customHeaders, CancellationToken token);
        Task<GetAgentsLrsResponse> GetAgentsResource(AgentsRequestData requestData, CancellationToken token);
        Task<GetActivitiesLrsResponse> GetActivitiesResource(ActivitiesRequestData requestData, CancellationToken token);
        Task<GetAboutLrsResponse> GetAboutResource(CancellationToken token);
    }
}
