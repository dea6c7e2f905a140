/*
 * Builds a serialization manager from installers in a fresh DiContainer, then checks four cases. A
 * Unity Gradient survives an XML round trip and a binary round trip. A truncated XML document
 * raises the DeserializeFailed event and throws. A document whose version is one above the current
 * value is refused. A legacy hit-point change keeps RelativeToTarget through XML.
 */
using System.Linq;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class SerializationTests
    {
        /// <summary>
        /// Each call makes its own container and manager, so a DeserializeFailed handler added in
        /// one test is not seen by another.
        /// </summary>
        static SerializationManager StartSerialization()
        {
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            UnitySerializationInstaller.Install(container);
            return container.Resolve<SerializationManager>();
        }

        static Gradient MakeGradient()
        {
            // Keys sit at times other than 0 and 1, the colour has three different channels, and
            // the mode is Fixed, so a field that one format drops or reorders shows up as a
            // mismatch.
            return new Gradient
            {
                colorKeys = new[] { new GradientColorKey(new Color(1f, 0.5f, 0.25f, 1f), 0f), new GradientColorKey(Color.blue, 0.75f) },
                alphaKeys = new[] { new GradientAlphaKey(0.2f, 0.1f) },
                mode = GradientMode.Fixed,
            };
        }

        /// <summary>
        /// Compares the key lists element by element as (value, time) tuples and then the mode.
        /// </summary>
        static void AssertSameGradient(Gradient expected, Gradient actual)
        {
            Assert.Equal(expected.colorKeys.Select(k => (k.color, k.time)), actual.colorKeys.Select(k => (k.color, k.time)));
            Assert.Equal(expected.alphaKeys.Select(k => (k.alpha, k.time)), actual.alphaKeys.Select(k => (k.alpha, k.time)));
            Assert.Equal(expected.mode, actual.mode);
        }

        [Fact]
        public void GradientRoundTripsThroughXmlAndBinary()
        {
            var manager = StartSerialization();
            var gradient = MakeGradient();

            var xml = manager.SerializeToXml("Gradient", gradient).ToString();
            AssertSameGradient(gradient, manager.DeserializeFromXml<Gradient>(xml));

            var bytes = manager.SerializeToBinaryArray(gradient);
            AssertSameGradient(gradient, manager.DeserializeFromBinary<Gradient>(bytes));
        }

        [Fact]
        public void BrokenDocumentIsReportedAndThrown()
        {
            var manager = StartSerialization();
            var xml = manager.SerializeToXml("Gradient", MakeGradient()).ToString();
            DeserializeFailedEventArgs reported = null;
            manager.DeserializeFailed += (sender, args) => reported = args;

            // Half the document's length leaves elements unclosed, so parsing fails; the last
            // argument is the id that the failure event carries.
            Assert.Throws<DeserializationException>(
                () => manager.DeserializeFromXml<Gradient>(xml.Substring(0, xml.Length / 2), null, "gradient.xml"));

            // If the event had not been raised, reported would still be null and this line would
            // throw.
            Assert.Equal("gradient.xml", reported.Id);
        }

        [Fact]
        public void DocumentOfANewerVersionIsRefused()
        {
            var manager = StartSerialization();
            // If the current version were 3, the attribute becomes version="4"; if Replace finds
            // no match the document is unchanged and the assert fails.
            var xml = manager.SerializeToXml("Gradient", MakeGradient()).ToString()
                .Replace("version=\"" + SerializationVersion.Value + "\"", "version=\"" + (SerializationVersion.Value + 1) + "\"");

            Assert.Throws<DeserializationException>(() => manager.DeserializeFromXml<Gradient>(xml));
        }

        [Fact]
        public void OldHitPointChangeKeepsRelativeToTargetThroughARoundTrip()
        {
            // The manager comes from the lesson services that PlayerTests starts, not from
            // StartSerialization.
            var manager = PlayerTests.StartLessonServices().Resolve<SerializationManager>();
            var xml = manager.SerializeToXml("HitPointChangeData", new LegacyHitPointChangeData { RelativeToTarget = true }).ToString();

            Assert.True(manager.DeserializeFromXml<LegacyHitPointChangeData>(xml).RelativeToTarget);
        }
    }
}
