/*
 * Defines the lexer's token kinds and a token value that records its kind, exact text and start
 * offset.
 */
namespace FormulaTracer.Core
{
    internal enum FormulaTokenKind
    {
        End,
        Word,
        Number,
        Text,
        Error,
        Operator,
        LeftParenthesis,
        RightParenthesis,
        Separator,
        Percent
    }

    internal struct FormulaToken
    {
        internal FormulaToken(FormulaTokenKind kind, string text, int start)
        {
            Kind = kind;
            Text = text;
            Start = start;
        }

        internal FormulaTokenKind Kind { get; }
        internal string Text { get; }
        internal int Start { get; }
        internal int Length { get { return Text.Length; } }
        /// <summary>
        /// End is exclusive and derived from the text length, so span mapping and expression
        /// rewriting rely on Text being exactly the characters the token covers.
        /// </summary>
        internal int End { get { return Start + Length; } }

        public override string ToString()
        {
            return Kind + " " + Text;
        }
    }
}
