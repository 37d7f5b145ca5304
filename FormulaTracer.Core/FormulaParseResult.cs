/*
 * Holds what the parser returns: a root node plus any diagnostics, each carrying a code, a message
 * and a character position.
 */
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    /// <summary>Identifies the syntactic role of a node in a parsed formula.</summary>
    public enum FormulaNodeKind
    {
        Formula,
        Function,
        BinaryOperator,
        UnaryOperator,
        PostfixOperator,
        Parenthesized,
        Reference,
        Name,
        Number,
        Text,
        Error,
        MissingArgument,
        Unknown,
        /// <summary>
        /// The scope expander reads the first child of a FunctionInvocation as the called
        /// expression and the remaining children as arguments.
        /// </summary>
        FunctionInvocation
    }

    public sealed class ParseDiagnostic
    {
        internal ParseDiagnostic(string code, string message, int position)
        {
            Code = code;
            Message = message;
            Position = position;
        }

        public string Code { get; }
        public string Message { get; }
        public int Position { get; }

        public override string ToString()
        {
            return Code + " at " + Position + ": " + Message;
        }
    }

    public sealed class FormulaParseResult
    {
        internal FormulaParseResult(FormulaNode root, IReadOnlyList<ParseDiagnostic> diagnostics)
        {
            Root = root;
            Diagnostics = diagnostics;
        }

        public FormulaNode Root { get; }
        public IReadOnlyList<ParseDiagnostic> Diagnostics { get; }
        /// <summary>
        /// A result is complete only when the parser reported no diagnostics; the scope expander
        /// refuses to use an incomplete parse.
        /// </summary>
        public bool IsComplete { get { return Diagnostics.Count == 0; } }
    }
}
