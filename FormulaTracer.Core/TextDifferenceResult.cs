/*
 * Holds the result of a text comparison as two lists of ranges, one for the left text and one for
 * the right, each range given by a start and a length.
 */
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    public struct TextDifferenceSpan
    {
        public TextDifferenceSpan(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        /// <summary>
        /// The end is exclusive: a span starting at 4 with length 3 covers 4, 5 and 6 and ends at
        /// 7.
        /// </summary>
        public int End { get { return Start + Length; } }
    }

    public sealed class TextDifferenceResult
    {
        internal TextDifferenceResult(
            IReadOnlyList<TextDifferenceSpan> left,
            IReadOnlyList<TextDifferenceSpan> right)
        {
            Left = left;
            Right = right;
        }

        public IReadOnlyList<TextDifferenceSpan> Left { get; }
        public IReadOnlyList<TextDifferenceSpan> Right { get; }
    }
}
