/*
 * Answers phrase queries over paged text. A character tree maps each lower-case word to the places
 * where it occurs, given as page, line and word. A search keeps only the places where each further
 * word directly follows the previous one; a phrase can wrap from one line to the next but never
 * onto a new page. Per-line word counts decide where a line ends. Nested serializers store and
 * restore the tree, its nodes and its positions by named fields.
 */
using System;
using ModestTree.Util;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Mellevo
{
    public class Trie
    {
        /// <summary>
        /// The field names written here must match the names read in DeserializeContents; the
        /// version argument is not consulted.
        /// </summary>
        public class TrieSerializer : SerializerSimple<Trie>
        {
            public override void SerializeContents(Trie value, ISerializationWriter writer)
            {

                writer.Write("WordCounts", value.WordCounts);
                writer.Write("Height", value.Height);
                writer.Write("Width", value.Width);
                writer.Write("HeightScalingFactor", value.HeightScalingFactor);
                writer.Write("WidthScalingFactor", value.WidthScalingFactor);
                writer.Write("Root", value.Root);

            }

            public override void DeserializeContents(Trie value, int version, ISerializationReader reader)
            {
                value.WordCounts = reader.Read<List<List<int>>>("WordCounts");
                value.Height = reader.Read<int>("Height");
                value.Width = reader.Read<int>("Width");
                value.HeightScalingFactor = reader.Read<double>("HeightScalingFactor");
                value.WidthScalingFactor = reader.Read<double>("WidthScalingFactor");
                value.Root = reader.Read<Trie.TrieNode>("Root");
            }
        }

        public Trie.TrieNode Root { get; set; }
        /// <summary>
        /// Indexed as WordCounts[page - 1][line - 1], which gives the number of words on that line;
        /// the inner list's Count is the number of lines on the page. Page and line numbers are
        /// therefore 1-based.
        /// </summary>
        public List<List<int>> WordCounts { get; set; }

        public int Height { get; set; }
        public int Width { get; set; }
        public double HeightScalingFactor { get; set; }
        public double WidthScalingFactor { get; set; }

        public Trie()
        {
            this.WordCounts = new List<List<int>>();
        }

        public Trie(string inputPath, string tempDirectory)
            
        {
            this.WordCounts = new List<List<int>>();
            // The root stands for the empty prefix; its value is never compared, because lookup
            // matches only against children.
            this.Root = new TrieNode('+');
        }

        /// <summary>
        /// Returns how many times the phrase occurs, or 0 as soon as any word is missing. The first
        /// word's positions seed the candidates. For each later word, only those of its positions
        /// that directly follow a candidate survive. A single word just counts its positions.
        /// Doubled spaces produce empty words, which resolve to the root and give 0 unless the root
        /// holds positions.
        /// </summary>
        public int Search(string searchText, bool draw = false)
        {
            List<TrieNode> nodesList = new List<TrieNode>();

            foreach (string word in searchText.ToLower().Split(' '))
            {
                TrieNode result = SearchWord(word);
                if (result == null)
                    return 0;
                nodesList.Add(result);
            }

            List<Position> posList = nodesList[0].Positions;
            List<Position> resultPosList = new List<Position>();

            // Need a list of positions for each searched word
            for (int i = 1; i < nodesList.Count; i++)
            {
                foreach (Position checkingPosition in nodesList[i].Positions)
                {
                    Position p = TryGetValidPosition(posList, checkingPosition);
                    if (p != null)
                    {
                        resultPosList.Add(p);
                    }

                }
                // After word i, each surviving position marks where the first i+1 words end in
                // sequence.
                posList = resultPosList;
                resultPosList = new List<Position>();
            }

            return posList.Count;
        }

        /// <summary>
        /// Follows one child per character. A node reached without positions is only a prefix, so
        /// "ca" is not found when only "cat" was indexed.
        /// </summary>
        TrieNode SearchWord(string word)
        {
            TrieNode topNode = Root;

            foreach (char c in word.ToCharArray())
            {
                TrieNode child = topNode.TryGetChild(c);

                if (child == null)
                    return null;

                topNode = child;
            }

            if (topNode.Positions.Count == 0)
                return null;


            return topNode;

        }

        /// <summary>
        /// Returns a new position if checkingPosition directly follows a candidate, otherwise null;
        /// the first matching candidate wins. A candidate on the last word of its page's last line
        /// is skipped, so phrases never cross pages. With WordCounts[0] = [5, 3]: the candidate
        /// (1,1,5) accepts only (1,2,1), the candidate (1,1,2) accepts (1,1,3), and the candidate
        /// (1,2,3) is skipped.
        /// </summary>
        Position TryGetValidPosition(List<Position> possiblePositions, Position checkingPosition)
        {
            bool valid = false;
            foreach (Position validPosition in possiblePositions)
            {
                if (validPosition.Word != WordCounts[validPosition.Page - 1][validPosition.Line - 1] || validPosition.Line != WordCounts[validPosition.Page - 1].Count) {
                    if (validPosition.Word == WordCounts[validPosition.Page - 1][validPosition.Line - 1])
                    {
                        // Holdover from previous line since at the end of the line
                        if (checkingPosition.Page == validPosition.Page && (checkingPosition.Line - 1) == validPosition.Line && checkingPosition.Word == 1)
                        {

                            valid = true;
                        }
                    }
                    // Normal on same line
                    else if (checkingPosition.Page == validPosition.Page && checkingPosition.Line == validPosition.Line && checkingPosition.Word - 1 == validPosition.Word)
                    {
                        valid = true;

                    }
                }
                
                if (valid)
                {
                    Position resultPosition = new Position();
                    resultPosition.Page = checkingPosition.Page;
                    resultPosition.Line = checkingPosition.Line;
                    resultPosition.Word = checkingPosition.Word;
                    foreach(IntVector2[] j in validPosition.TextFragmentPositons)
                    {
                        resultPosition.TextFragmentPositons.Add(j);
                    }
                    // checkingPosition must hold at least one fragment, or this indexing throws.
                    resultPosition.TextFragmentPositons.Add(checkingPosition.TextFragmentPositons[0]);
                    return resultPosition;
                }
            }
            return null;
        }

        public class TrieNode
        {
            public char Value { get; set; }
            public List<Position> Positions { get; set; }
            public List<TrieNode> ChildNodes { get; set; }

            public TrieNode()
            {
                this.Positions = new List<Position>();
                this.ChildNodes = new List<TrieNode>();
            }

            public TrieNode(char value)
            {
                this.Value = value;
                this.Positions = new List<Position>();
                this.ChildNodes = new List<TrieNode>();
            }

            /// <summary>
            /// Linear scan; if several children share a value, the first one in the list is
            /// returned.
            /// </summary>
            public TrieNode TryGetChild(char c)
            {
                foreach (TrieNode node in ChildNodes)
                {
                    if (node.Value == c)
                        return node;
                }
                return null;
            }
        }

        public class TrieNodeSerializer
            : SerializerSimple<Trie.TrieNode>
        {
            public override void SerializeContents(Trie.TrieNode value, ISerializationWriter writer)
            {

                writer.Write("Value", value.Value);
                writer.Write("Positions", value.Positions);
                writer.Write("ChildNodes", value.ChildNodes);

            }

            public override void DeserializeContents(Trie.TrieNode value, int version, ISerializationReader reader)
            {
                value.Value = reader.Read<char>("Value");
                value.Positions = reader.Read<List<Trie.Position>>("Positions");
                value.ChildNodes = reader.Read<List<Trie.TrieNode>>("ChildNodes");
            }
        }

        /// <summary>
        /// Page, Line and Word locate one word, all 1-based. For a matched phrase,
        /// TextFragmentPositons holds the first word's fragments plus one fragment per later word.
        /// </summary>
        public class Position
        {
            public int Page { get; set; }
            public int Line { get; set; }
            public int Word { get; set; }
            public List<IntVector2[]> TextFragmentPositons { get; set; }

            public Position()
            {
                this.TextFragmentPositons = new List<IntVector2[]>();
            }
            
        }

        public class PositionSerializer
            : SerializerSimple<Trie.Position>
        {
            public override void SerializeContents(Trie.Position value, ISerializationWriter writer)
            {

                writer.Write("Page", value.Page);
                writer.Write("Line", value.Line);
                writer.Write("Word", value.Word);
                // Values are read back under the same key, so this exact spelling must stay
                // unchanged.
                writer.Write("TextFragmentPositons", value.TextFragmentPositons);

            }

            public override void DeserializeContents(Trie.Position value, int version, ISerializationReader reader)
            {
                value.Page = reader.Read<int>("Page");
                value.Line = reader.Read<int>("Line");
                value.Word = reader.Read<int>("Word");
                value.TextFragmentPositons = reader.Read<List<IntVector2[]>>("TextFragmentPositons");
            }
        }
    }
}
