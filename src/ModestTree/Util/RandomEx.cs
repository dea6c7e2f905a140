using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModestTree.Util
{
    /// <summary>
    /// Random values for placeholders and test content.
    /// </summary>
    public static class RandomEx
    {
        /// <summary>
        /// An opaque colour with each channel drawn at random.
        /// </summary>
        public static Color NextColor()
        {
            return new Color(Random.value, Random.value, Random.value, 1f);
        }

        static readonly string[] _words =
        {
            "lorem", "ipsum", "dolor", "sit", "amet", "consectetur", "adipiscing", "elit", "sed", "do",
            "eiusmod", "tempor", "incididunt", "ut", "labore", "et", "dolore", "magna", "aliqua",
        };

        static string NextWord()
        {
            return _words[Random.Range(0, _words.Length)];
        }

        /// <summary>
        /// A file name of a random word and number with a .txt extension, e.g. "tempor4821.txt".
        /// </summary>
        public static string NextFileName()
        {
            return NextWord() + Random.Range(0, 100000) + ".txt";
        }

        /// <summary>
        /// The given number of sentences of random words, each capitalised and ending with a full
        /// stop.
        /// </summary>
        public static string NextParagraph(int numSentences)
        {
            return string.Join(" ", Enumerable.Range(0, numSentences).Select(_ =>
            {
                var sentence = string.Join(" ", Enumerable.Range(0, Random.Range(3, 10)).Select(x => NextWord()));
                return char.ToUpperInvariant(sentence[0]) + sentence.Substring(1) + ".";
            }));
        }

        public static byte[] NextByteArray(int length)
        {
            return Enumerable.Range(0, length).Select(_ => (byte)Random.Range(0, 256)).ToArray();
        }

        /// <summary>
        /// One element picked at random; the sequence must not be empty.
        /// </summary>
        public static T NextFromList<T>(IEnumerable<T> values)
        {
            var list = values.ToList();
            Assert.That(list.Count > 0);
            return list[Random.Range(0, list.Count)];
        }
    }
}
