/*
 * Marks the differing parts of two strings as spans of character positions. Compare first trims
 * the common character prefix and suffix, then splits the middle of each string into word,
 * whitespace and operator tokens. It fills a longest-common-subsequence table over those tokens
 * and walks it to find the unchanged tokens. ChangedSpans then merges runs of the remaining tokens
 * into spans. When the table would be too large, the whole trimmed middle of each string becomes
 * one span.
 */
using System;
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    // Deterministic token-level LCS. Identical inputs intentionally finish
    // without highlighting.
    public static class TextDifferenceHighlighter
    {
        /// <summary>
        /// Limit on (left tokens + 1) * (right tokens + 1); the product is computed as a long so it
        /// cannot overflow an int.
        /// </summary>
        private const int MaximumMatrixCells = 1000000;

        public static TextDifferenceResult Compare(string left, string right)
        {
            left = left ?? string.Empty;
            right = right ?? string.Empty;
            if (string.Equals(left, right, StringComparison.Ordinal)) return Empty();

            // For =A1+B2 against =A1+C2, the shared prefix =A1+ (4 characters) and suffix 2 leave
            // only B and C to tokenize, each giving a span at 4 of length 1. The character trim
            // can cut inside a word, so SUM against SUB compares only M and B.
            int prefix = 0;
            int maximumPrefix = Math.Min(left.Length, right.Length);
            while (prefix < maximumPrefix && left[prefix] == right[prefix]) prefix++;
            int suffix = 0;
            // The suffix is capped at the shorter length minus the prefix, so the two never
            // overlap; aa against aaa gives prefix 2 and suffix 0.
            while (suffix < maximumPrefix - prefix &&
                   left[left.Length - suffix - 1] == right[right.Length - suffix - 1])
                suffix++;

            List<Token> leftTokens = Tokenize(left, prefix, left.Length - prefix - suffix);
            List<Token> rightTokens = Tokenize(right, prefix, right.Length - prefix - suffix);
            if ((long)(leftTokens.Count + 1) * (rightTokens.Count + 1) > MaximumMatrixCells)
                return new TextDifferenceResult(SpanForMiddle(left, prefix, suffix),
                    SpanForMiddle(right, prefix, suffix));

            // score[i, j] is the LCS length of the token lists from i and j onward; the extra row
            // and column stay 0 as the empty base case.
            int[,] score = new int[leftTokens.Count + 1, rightTokens.Count + 1];
            for (int leftIndex = leftTokens.Count - 1; leftIndex >= 0; leftIndex--)
            for (int rightIndex = rightTokens.Count - 1; rightIndex >= 0; rightIndex--)
                score[leftIndex, rightIndex] = string.Equals(leftTokens[leftIndex].Text,
                    rightTokens[rightIndex].Text, StringComparison.Ordinal)
                    ? score[leftIndex + 1, rightIndex + 1] + 1
                    : Math.Max(score[leftIndex + 1, rightIndex], score[leftIndex, rightIndex + 1]);

            HashSet<int> unchangedLeft = new HashSet<int>();
            HashSet<int> unchangedRight = new HashSet<int>();
            int leftCursor = 0, rightCursor = 0;
            // Equal tokens are always matched. Otherwise the side whose skip keeps the higher
            // score is skipped, and a tie skips the left token, which makes the result depend only
            // on the inputs.
            while (leftCursor < leftTokens.Count && rightCursor < rightTokens.Count)
            {
                if (string.Equals(leftTokens[leftCursor].Text, rightTokens[rightCursor].Text,
                        StringComparison.Ordinal))
                {
                    unchangedLeft.Add(leftCursor++);
                    unchangedRight.Add(rightCursor++);
                }
                else if (score[leftCursor + 1, rightCursor] >= score[leftCursor, rightCursor + 1])
                    leftCursor++;
                else rightCursor++;
            }

            return new TextDifferenceResult(ChangedSpans(leftTokens, unchangedLeft),
                ChangedSpans(rightTokens, unchangedRight));
        }

        /// <summary>
        /// Joins each run of consecutive unmatched tokens into one span, from the first token's
        /// Start to the last token's End. Token offsets are positions in the whole string, because
        /// tokenizing starts at the prefix.
        /// </summary>
        private static IReadOnlyList<TextDifferenceSpan> ChangedSpans(
            IReadOnlyList<Token> tokens, ISet<int> unchanged)
        {
            List<TextDifferenceSpan> spans = new List<TextDifferenceSpan>();
            int start = -1, end = -1;
            for (int index = 0; index < tokens.Count; index++)
            {
                if (unchanged.Contains(index))
                {
                    if (start >= 0) spans.Add(new TextDifferenceSpan(start, end - start));
                    start = end = -1;
                    continue;
                }
                if (start < 0) start = tokens[index].Start;
                end = tokens[index].End;
            }
            if (start >= 0) spans.Add(new TextDifferenceSpan(start, end - start));
            return spans;
        }

        private static IReadOnlyList<TextDifferenceSpan> SpanForMiddle(string text, int prefix, int suffix)
        {
            int length = text.Length - prefix - suffix;
            // An empty middle gives no span.
            return length <= 0 ? new TextDifferenceSpan[0]
                : new[] { new TextDifferenceSpan(prefix, length) };
        }

        /// <summary>
        /// Words and whitespace continue for as long as the character class stays the same.
        /// Punctuation is one character, or two for &lt;=, &lt;&gt; and &gt;=.
        /// </summary>
        private static List<Token> Tokenize(string text, int start, int length)
        {
            List<Token> tokens = new List<Token>();
            int end = start + Math.Max(0, length), index = start;
            while (index < end)
            {
                int tokenStart = index;
                CharacterClass type = Classify(text[index++]);
                if (type == CharacterClass.Punctuation)
                {
                    if (index < end && IsTwoCharacterOperator(text[tokenStart], text[index])) index++;
                }
                else while (index < end && Classify(text[index]) == type) index++;
                tokens.Add(new Token(tokenStart, index - tokenStart, text.Substring(tokenStart, index - tokenStart)));
            }
            return tokens;
        }

        private static CharacterClass Classify(char value)
        {
            if (char.IsWhiteSpace(value)) return CharacterClass.Whitespace;
            // '.', '_' and '$' count as word characters, so $A$1 and 1.5 each stay a single token.
            if (char.IsLetterOrDigit(value) || value == '_' || value == '.' || value == '$')
                return CharacterClass.Word;
            return CharacterClass.Punctuation;
        }

        private static bool IsTwoCharacterOperator(char first, char second)
        {
            return first == '<' && (second == '=' || second == '>') ||
                   first == '>' && second == '=';
        }

        private static TextDifferenceResult Empty()
        {
            return new TextDifferenceResult(new TextDifferenceSpan[0], new TextDifferenceSpan[0]);
        }

        private sealed class Token
        {
            internal Token(int start, int length, string text)
            { Start = start; Length = length; Text = text; }
            internal int Start { get; }
            internal int Length { get; }
            internal int End { get { return Start + Length; } }
            internal string Text { get; }
        }

        private enum CharacterClass { Word, Whitespace, Punctuation }
    }
}
