/*
 * Checks that a licence trust chain refuses what it should. Each chain is built in its own
 * temporary folder with a new 2048-bit RSA key. One chain opens and grants a licence, and a second
 * chain must reject that serialized grant, keeping nothing. A licence whose expiry has passed must
 * be neither available nor grantable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ChainOfTrust;
using ChainOfTrust.Models;
using ChainOfTrust.Util;
using Xunit;

namespace Mellevo.Tests
{
    // Each chain here is signed with a key made for the test alone; the distributor's key is not
    // among them, so no licence made here is one that the program accepts.
    public class LicenceTrustChainTests
    {
        static TrustChainCollection NewChain()
        {
            // A new GUID folder for every chain keeps the two chains in the first test, and any
            // tests running at once, from sharing stored items.
            var folder = Path.Combine(Path.GetTempPath(), "LicenceTrustChainTests", Guid.NewGuid().ToString());
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // The key goes to the chain as an XML string built before the using block disposes
                // the provider.
                return new TrustChainCollection(folder, new RsaUtil().ToXmlString(rsa, true), initialize: true);
            }
        }

        static OpenEntryDataModel Licence(DateTime issued, DateTime expires)
        {
            return new OpenEntryDataModel
            {
                Token = "token",
                LicenseInfo = new LicenseInfo
                {
                    UserId = "alice",
                    IssueDate = issued,
                    ExpirationDate = expires,
                    FeatureSet = new FeatureSet { HasXplorer = true },
                },
            };
        }

        [Fact]
        public void ALicenceGrantedByAChainThatIsNotTheDistributorIsRefused()
        {
            var server = NewChain();
            var open = server.Open(Licence(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30)));
            var grants = server.Grant(new GrantEntryDataModel { UserId = "alice" }, new List<TrustChainItem> { open }, "token", false);
            Assert.Single(grants);
            // The opened item and its grants travel together, serialized and Base64-encoded, which
            // is the form Receive takes.
            var licenceData = Convert.ToBase64String(TrustChainUtil.SerializeData(
                new SendTrustChainItemModel { OpenItems = new List<TrustChainItem> { open }, GrantItems = grants }));

            var client = NewChain();
            var refused = Assert.Throws<Exception>(() => client.Receive(licenceData, "http://127.0.0.1/api/v1"));

            Assert.Contains("not granted by an authorized", refused.Message);
            // The refusal must also leave the receiving chain holding no open item.
            Assert.Empty(client.GetItemsByClassification(Classifications.Open));
        }

        [Fact]
        public void AnExpiredLicenceIsNotAvailableAndIsNotGranted()
        {
            var chain = NewChain();
            // It was issued sixty days ago and expired yesterday, so its whole period lies in the
            // past.
            var expired = chain.Open(Licence(DateTime.UtcNow.AddDays(-60), DateTime.UtcNow.AddDays(-1)));

            Assert.False(chain.OpenIsAvailable(expired));
            Assert.Empty(chain.GetAvailableOpenItems(false, true, false));
            Assert.Empty(chain.Grant(new GrantEntryDataModel(), new List<TrustChainItem> { expired }, "token", false));
        }
    }
}
