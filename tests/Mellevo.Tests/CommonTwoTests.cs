/*
 * Installs the QR scanner from its resource installer and checks that text encoded into pixels
 * decodes back unchanged, while a blank frame decodes to null.
 */
using ModestTree.Mellevo;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonTwoTests
    {
        [Fact]
        public void TheSignInCodeShownAsAQrImageIsReadBackByTheScanner()
        {
            var container = new DiContainer();
            ScriptableObjectInstaller<ZXingQrInstaller>.InstallFromResource(container);
            var scanner = container.Resolve<IQrScanner>();

            // Encode reports the image size through out parameters, and Decode needs that same
            // width and height to read the pixels.
            var pixels = scanner.Encode("QR-ALICE-1", out var width, out var height);

            Assert.Equal("QR-ALICE-1", scanner.Decode(pixels, width, height));
            // A frame with no code in it gives nothing.
            Assert.Null(scanner.Decode(new Color32[width * height], width, height));
        }
    }
}
