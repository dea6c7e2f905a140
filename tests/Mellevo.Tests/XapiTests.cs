/*
 * Sends an xAPI statement through the HTTP protocol to the local record store, reads it back by
 * the common actor, queries the about resource, and then shows that a wrong secret is reported as
 * Unauthorized. XapiManager must get its store configuration before any request, and reconfiguring
 * it mid-test makes later sends use the new credentials.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ModestTree.Xapi;
using ModestTree.Xapi.Http;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class XapiTests
    {
        [Fact]
        public async Task AStatementReachesTheStoreComesBackAndARefusedOneIsReported()
        {
            // Port 0 takes a free port; LrsUrl and ApiUrl come from the started host.
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = new DiContainer();
            XapiInstaller.Install(container);
            HttpXapiProtocolInstaller.Install(container);
            var xapi = container.Resolve<XapiManager>();

            await xapi.SetLrsConfiguration(LrsConfigData.CreateBasicAuthConfig(servers.LrsUrl, "lrs-key", "lrs-secret", null));
            xapi.SetCommonActor(ActorData.CreateAgentFromAccount("alice", servers.ApiUrl, "Alice"));
            var completed = VerbData.Create("http://adlnet.gov/expapi/verbs/completed", "completed");
            var lesson = ActivityData.Create("http://127.0.0.1/lessons/engine", "Engine", "The engine lesson", "http://adlnet.gov/expapi/activities/lesson");

            var sent = await xapi.SendStatement(completed, lesson);
            // The response and error message go into the failure text, so a refused send shows
            // why.
            Assert.True(sent.Response == XapiResponseCodes.Success, sent.Response + ": " + sent.ErrorMessage);

            // matchAgent restricts the query to the common actor, and a fresh server holds only
            // the one statement just sent.
            var stored = await xapi.GetStatements(matchAgent: true);
            Assert.Equal(XapiResponseCodes.Success, stored.Response);
            var statement = Assert.Single(stored.Statements);
            Assert.Equal(sent.StatementIds[0], statement.Id);
            Assert.Equal(completed.Id, statement.VerbData.Id);
            Assert.Equal(lesson.Id, ((ActivityData)statement.ObjectData).Id);

            var about = await xapi.GetAboutResource();
            Assert.Contains(XapiManager.XapiVersion, about.AboutData.SupportedVersions);

            // Only the secret changes, so the Unauthorized result can come only from the failed
            // basic authentication.
            await xapi.SetLrsConfiguration(LrsConfigData.CreateBasicAuthConfig(servers.LrsUrl, "lrs-key", "not-the-secret", null));
            var refused = await xapi.SendStatement(completed, lesson);
            Assert.Equal(XapiResponseCodes.Unauthorized, refused.Response);
        }
    }
}
