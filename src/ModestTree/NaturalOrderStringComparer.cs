/*
 * Compares strings so embedded numbers order by value, putting file9 before file10. Each call
 * splits both strings into alternating runs of digits and non-digits, then compares the runs
 * pairwise. The two lists are reused across calls and cleared at the start of each one, so an
 * instance handles one comparison at a time.
 */
using System;
using System.Collections.Generic;

namespace ModestTree
{
    public class NaturalOrderStringComparer : IComparer<string>
    {
        readonly List<ParsedItem> _lhsList = new List<ParsedItem>();
        readonly List<ParsedItem> _rhsList = new List<ParsedItem>();

        public int Compare(string x, string y)
        {
            _lhsList.Clear();
            _rhsList.Clear();

            ParseNumbersFromString(x, _lhsList);
            ParseNumbersFromString(y, _rhsList);

            var maxSize = Math.Max(_lhsList.Count, _rhsList.Count);

            for (int i = 0; i < maxSize; i++)
            {
                // When all shared runs are equal, the string with fewer runs sorts first, so file
                // sorts before file2.
                if (_lhsList.Count <= i)
                {
                    return -1;
                }
                if (_rhsList.Count <= i)
                {
                    return 1;
                }

                var lhs = _lhsList[i];
                var rhs = _rhsList[i];

                // A number run sorts ahead of a text run at the same position, so 1a comes before
                // a1.
                if (lhs.IsNumber != rhs.IsNumber)
                {
                    if (lhs.IsNumber)
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }

                int cmpResult;
                if (lhs.IsNumber)
                {
                    // Leading zeros vanish in parsing, so 007 and 7 compare equal here.
                    cmpResult = lhs.Number.CompareTo(rhs.Number);
                }
                else
                {
                    // string.CompareTo compares using the current culture.
                    cmpResult = lhs.StringValue.CompareTo(rhs.StringValue);
                }

                if (cmpResult != 0)
                {
                    return cmpResult;
                }
            }

            return 0;
        }

        static void ParseNumbersFromString(
            string input, List<ParsedItem> parsedItems)
        {
            var lastIndex = 0;
            // Starts in text mode, so a leading digit flips the mode at index 0 without emitting
            // an empty run.
            var currentMode = false;

            for (int i = 0; i < input.Length; i++)
            {
                var curChr = input[i];
                var newMode = curChr >= '0' && curChr <= '9';

                if (newMode != currentMode)
                {
                    if (i > 0)
                    {
                        AddToList(input, parsedItems, lastIndex, i, currentMode);
                    }

                    currentMode = newMode;
                    lastIndex = i;
                }
            }

            // Flushes the final run; an empty input leaves the list empty.
            if (lastIndex < input.Length)
            {
                AddToList(
                    input, parsedItems, lastIndex, input.Length, currentMode);
            }
        }

        static void AddToList(
            string input, List<ParsedItem> parsedItems,
            int lastIndex, int index, bool mode)
        {
            var str = input.Substring(lastIndex, index - lastIndex);
            // Digit runs of eight or more characters stay text, since seven digits (at most
            // 9999999) always fit int.Parse without overflow.
            var isNumber = mode && str.Length < 8;

            var parsedItem = new ParsedItem()
            {
                IsNumber = isNumber,
            };

            if (isNumber)
            {
                parsedItem.Number = int.Parse(str);
            }
            else
            {
                parsedItem.StringValue = str;
            }

            parsedItems.Add(parsedItem);
        }

        struct ParsedItem
        {
            public bool IsNumber;
            public int Number;
            public string StringValue;
        }
    }
}
