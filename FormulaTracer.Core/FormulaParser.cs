/*
 * Turns a formula string into a FormulaNode tree by precedence climbing over tokens from
 * FormulaLexer, recording problems as ParseDiagnostic entries instead of throwing. Parse resets
 * the per-call state and lexes the text after an optional leading '='. It then shifts each token's
 * Start by that one character, so node offsets index into the full formula. ParseExpression
 * handles binary operators, ParsePrefix handles signs, '%' and call suffixes, and ParsePrimary
 * handles leaves, functions and parentheses. All of them read through Current and advance through
 * Take, which stop at the last token. The root node always has Kind Formula, spans the whole input
 * and has at most one child.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FormulaTracer.Core
{
    public sealed class FormulaParser
    {
        /// <summary>
        /// These fields hold the state of one Parse call and are reset at its start, so a single
        /// instance cannot parse two formulas at the same time.
        /// </summary>
        private string _formula;
        private IReadOnlyList<FormulaToken> _tokens;
        private int _index;
        private readonly List<ParseDiagnostic> _diagnostics = new List<ParseDiagnostic>();
        /// <summary>
        /// Accepts three shapes, each either at the start of the text or right after a '!'. They
        /// are a cell or cell range with optional '$' and a trailing '#', a whole-column range such
        /// as $A:C, or a whole-row range such as 1:$3.
        /// </summary>
        private static readonly Regex CellOrRange = new Regex(
            @"(^|!)\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?#?$" +
            @"|(^|!)\$?[A-Z]{1,3}:\$?[A-Z]{1,3}$" +
            @"|(^|!)\$?\d+:\$?\d+$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public FormulaParseResult Parse(string formula)
        {
            _formula = formula ?? string.Empty;
            _diagnostics.Clear();
            _index = 0;
            int offset = _formula.StartsWith("=", StringComparison.Ordinal) ? 1 : 0;
            IReadOnlyList<FormulaToken> lexedTokens = new FormulaLexer(_formula.Substring(offset)).Lex();
            var offsetTokens = new List<FormulaToken>(lexedTokens.Count);
            foreach (FormulaToken token in lexedTokens)
                offsetTokens.Add(new FormulaToken(token.Kind, token.Text, token.Start + offset));
            _tokens = offsetTokens;
            FormulaNode expression = ParseExpression(0);
            // Anything left after the top-level expression, such as an unknown operator or a stray
            // ')', is reported but not parsed.
            if (Current.Kind != FormulaTokenKind.End)
                _diagnostics.Add(new ParseDiagnostic("FT-PARSE-001", "Formula was parsed only partially.", Current.Start));
            var children = expression == null ? Array.Empty<FormulaNode>() : new[] { expression };
            return new FormulaParseResult(new FormulaNode(FormulaNodeKind.Formula, _formula, 0, _formula.Length, "Formula", children),
                _diagnostics.ToArray());
        }

        /// <summary>
        /// Only operators whose precedence is at least minimumPrecedence are consumed at this
        /// level. For 1+2*3, '+' (3) is taken and its right side is parsed with a minimum of 4, so
        /// it absorbs 2*3 and gives 1+(2*3). An unknown operator gets -1 and always ends the loop.
        /// </summary>
        private FormulaNode ParseExpression(int minimumPrecedence)
        {
            FormulaNode left = ParsePrefix();
            while (left != null && Current.Kind == FormulaTokenKind.Operator)
            {
                int precedence = GetPrecedence(Current.Text);
                if (precedence < minimumPrecedence) break;
                FormulaToken operation = Take();
                // Every operator, '^' included, is left-associative, as the spreadsheet evaluates
                // "2^3^2" as (2^3)^2.
                FormulaNode right = ParseExpression(precedence + 1);
                // A trailing operator, as in 1+, keeps the left operand as the result and records
                // the gap at the operator's end.
                if (right == null)
                {
                    _diagnostics.Add(new ParseDiagnostic("FT-PARSE-002", "Right operand is missing.", operation.End));
                    break;
                }
                int start = left.Start, end = right.End;
                // Ranges such as A1:B2, 1:3 or A:C, whose joined slice matches CellOrRange,
                // collapse into one node. Text with spaces such as A1 : B2 stays a BinaryOperator.
                if (operation.Text == ":" && IsSimpleReferenceRange(left, right, start, end))
                {
                    // Preserve Excel's range token as a single reference node.
                    string rangeText = Slice(start, end);
                    left = new FormulaNode(FormulaNodeKind.Reference, rangeText,
                        start, end - start, rangeText);
                    continue;
                }
                left = new FormulaNode(FormulaNodeKind.BinaryOperator, Slice(start, end),
                    start, end - start, operation.Text, new[] { left, right });
            }
            return left;
        }

        /// <summary>
        /// Signs recurse, so --A1 nests two unary nodes. They bind tighter than any binary
        /// operator, so -2^2 parses as (-2)^2.
        /// </summary>
        private FormulaNode ParsePrefix()
        {
            if (Current.Kind == FormulaTokenKind.Operator && (Current.Text == "+" || Current.Text == "-"))
            {
                FormulaToken operation = Take();
                FormulaNode operand = ParsePrefix();
                // A sign with nothing after it ends at the sign itself.
                int end = operand != null ? operand.End : operation.End;
                return new FormulaNode(FormulaNodeKind.UnaryOperator, Slice(operation.Start, end),
                    operation.Start, end - operation.Start, operation.Text,
                    operand == null ? Array.Empty<FormulaNode>() : new[] { operand });
            }
            FormulaNode primary = ParsePrimary();
            // '%' and a following '(' may repeat in any order, as in A1%% or F(1)(2), and each
            // wraps the node built so far.
            while (primary != null && (Current.Kind == FormulaTokenKind.Percent ||
                Current.Kind == FormulaTokenKind.LeftParenthesis))
            {
                if (Current.Kind == FormulaTokenKind.LeftParenthesis)
                {
                    primary = ParseInvocation(primary);
                    continue;
                }
                FormulaToken percent = Take();
                primary = new FormulaNode(FormulaNodeKind.PostfixOperator, Slice(primary.Start, percent.End),
                    primary.Start, percent.End - primary.Start, "%", new[] { primary });
            }
            return primary;
        }

        private FormulaNode ParsePrimary()
        {
            FormulaToken token = Current;
            switch (token.Kind)
            {
                case FormulaTokenKind.Number:
                    Take();
                    return Leaf(FormulaNodeKind.Number, token);
                case FormulaTokenKind.Text:
                    Take();
                    return Leaf(FormulaNodeKind.Text, token);
                case FormulaTokenKind.Error:
                    Take();
                    return Leaf(FormulaNodeKind.Error, token);
                case FormulaTokenKind.Word:
                    Take();
                    // A word directly followed by '(' is a function name. Otherwise it becomes a
                    // Reference when IsReference accepts it, and a Name if not.
                    if (Current.Kind == FormulaTokenKind.LeftParenthesis)
                        return ParseFunction(token);
                    return Leaf(IsReference(token.Text) ? FormulaNodeKind.Reference : FormulaNodeKind.Name, token);
                case FormulaTokenKind.LeftParenthesis:
                    return ParseParenthesized();
                // These tokens end an operand. They are left unconsumed so the caller can use or
                // report them.
                case FormulaTokenKind.End:
                case FormulaTokenKind.RightParenthesis:
                case FormulaTokenKind.Separator:
                    return null;
                default:
                    // Consuming the unexpected token keeps the parser moving forward.
                    Take();
                    _diagnostics.Add(new ParseDiagnostic("FT-PARSE-003", "Unexpected token '" + token.Text + "'.", token.Start));
                    return Leaf(FormulaNodeKind.Unknown, token);
            }
        }

        private FormulaNode ParseFunction(FormulaToken name)
        {
            Take(FormulaTokenKind.LeftParenthesis);
            FormulaToken closing;
            IReadOnlyList<FormulaNode> arguments = ParseArguments(out closing);
            // Without a closing ')', the node ends where the End token starts.
            int end = closing.Kind == FormulaTokenKind.End ? Current.Start : closing.End;
            return new FormulaNode(FormulaNodeKind.Function, Slice(name.Start, end), name.Start,
                end - name.Start, name.Text, arguments);
        }

        /// <summary>
        /// Applies a call to a node that is not a plain word, such as a function result or
        /// parenthesized expression. The callee is the first child, followed by the arguments.
        /// </summary>
        private FormulaNode ParseInvocation(FormulaNode target)
        {
            Take(FormulaTokenKind.LeftParenthesis);
            FormulaToken closing;
            IReadOnlyList<FormulaNode> arguments = ParseArguments(out closing);
            int end = closing.Kind == FormulaTokenKind.End ? Current.Start : closing.End;
            var children = new List<FormulaNode>(arguments.Count + 1) { target };
            children.AddRange(arguments);
            return new FormulaNode(FormulaNodeKind.FunctionInvocation, Slice(target.Start, end),
                target.Start, end - target.Start, "call", children);
        }

        /// <summary>
        /// Empty slots become zero-length MissingArgument nodes: SUM(,) yields two of them, and
        /// SUM(1,) yields the 1 followed by one missing argument.
        /// </summary>
        private IReadOnlyList<FormulaNode> ParseArguments(out FormulaToken closing)
        {
            var arguments = new List<FormulaNode>();
            while (Current.Kind != FormulaTokenKind.RightParenthesis && Current.Kind != FormulaTokenKind.End)
            {
                if (Current.Kind == FormulaTokenKind.Separator)
                {
                    FormulaToken empty = Take();
                    arguments.Add(new FormulaNode(FormulaNodeKind.MissingArgument, string.Empty,
                        empty.Start, 0, "(missing)"));
                    // As below, a separator right before ')' also adds a final empty argument.
                    if (Current.Kind == FormulaTokenKind.RightParenthesis)
                        arguments.Add(new FormulaNode(FormulaNodeKind.MissingArgument, string.Empty,
                            empty.End, 0, "(missing)"));
                    continue;
                }
                FormulaNode argument = ParseExpression(0);
                if (argument != null) arguments.Add(argument);
                if (Current.Kind == FormulaTokenKind.Separator)
                {
                    FormulaToken separator = Take();
                    if (Current.Kind == FormulaTokenKind.RightParenthesis)
                        arguments.Add(new FormulaNode(FormulaNodeKind.MissingArgument, string.Empty,
                            separator.End, 0, "(missing)"));
                    continue;
                }
                // Stops at the first token that is neither ',' nor ')', as in SUM(1 2).
                if (Current.Kind != FormulaTokenKind.RightParenthesis)
                {
                    _diagnostics.Add(new ParseDiagnostic("FT-PARSE-004", "Expected an argument separator or ')'.", Current.Start));
                    break;
                }
            }
            // A missing ')' is represented by a synthetic End token at the current position, so
            // callers can still compute an end offset.
            closing = Current.Kind == FormulaTokenKind.RightParenthesis
                ? Take() : new FormulaToken(FormulaTokenKind.End, string.Empty, Current.Start);
            if (closing.Kind == FormulaTokenKind.End)
                _diagnostics.Add(new ParseDiagnostic("FT-PARSE-005", "Closing ')' is missing.", Current.Start));
            return arguments;
        }

        private FormulaNode ParseParenthesized()
        {
            FormulaToken openToken = Take(FormulaTokenKind.LeftParenthesis);
            FormulaNode inner = ParseExpression(0);
            FormulaToken close = Current.Kind == FormulaTokenKind.RightParenthesis ? Take() :
                new FormulaToken(FormulaTokenKind.End, string.Empty, Current.Start);
            if (close.Kind == FormulaTokenKind.End)
                _diagnostics.Add(new ParseDiagnostic("FT-PARSE-005", "Closing ')' is missing.", Current.Start));
            // Without ')', the node ends at the inner expression, or at the '(' itself when the
            // parentheses are empty.
            int end = close.Kind == FormulaTokenKind.End ? (inner != null ? inner.End : openToken.End) : close.End;
            return new FormulaNode(FormulaNodeKind.Parenthesized, Slice(openToken.Start, end),
                openToken.Start, end - openToken.Start, "( )", inner == null ? Array.Empty<FormulaNode>() : new[] { inner });
        }

        private FormulaNode Leaf(FormulaNodeKind kind, FormulaToken token)
        {
            return new FormulaNode(kind, token.Text, token.Start, token.Length, token.Text);
        }

        /// <summary>
        /// The index is clamped, so reading past the end keeps returning the last token.
        /// </summary>
        private FormulaToken Current { get { return _tokens[Math.Min(_index, _tokens.Count - 1)]; } }

        private FormulaToken Take()
        {
            FormulaToken token = Current;
            // Take never moves past the last token, so repeated calls at the end keep returning
            // it.
            if (_index < _tokens.Count - 1) _index++;
            return token;
        }

        /// <summary>
        /// Returns the current token even when it is not the expected kind, after recording a
        /// diagnostic.
        /// </summary>
        private FormulaToken Take(FormulaTokenKind expected)
        {
            if (Current.Kind != expected)
                _diagnostics.Add(new ParseDiagnostic("FT-PARSE-006", "Expected " + expected + ".", Current.Start));
            return Take();
        }

        /// <summary>
        /// Clamps both ends into the formula, so slices taken from synthetic positions never fall
        /// outside the string.
        /// </summary>
        private string Slice(int start, int end)
        {
            int bounded = Math.Max(0, Math.Min(_formula.Length, start));
            int boundedEnd = Math.Max(bounded, Math.Min(_formula.Length, end));
            return _formula.Substring(bounded, boundedEnd - bounded);
        }

        /// <summary>
        /// A higher number binds tighter: comparisons 1, '&amp;' 2, '+' and '-' 3, '*' and '/' 4,
        /// '^' 5, and the range ':' 6; anything else gets -1.
        /// </summary>
        private static int GetPrecedence(string operation)
        {
            switch (operation)
            {
                case ":": return 6;
                case "=":
                case "<>":
                case "<":
                case ">":
                case "<=":
                case ">=": return 1;
                case "&": return 2;
                case "+":
                case "-": return 3;
                case "*":
                case "/": return 4;
                case "^": return 5;
                default: return -1;
            }
        }

        /// <summary>
        /// A word counts as a reference when it has a cell or range shape, contains '!', or
        /// contains both '[' and ']'.
        /// </summary>
        private static bool IsReference(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return CellOrRange.IsMatch(text) || text.IndexOf("!", StringComparison.Ordinal) >= 0 ||
                (text.IndexOf("[", StringComparison.Ordinal) >= 0 && text.IndexOf("]", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Both sides must be references, names or numbers; names cover column letters such as A,
        /// and numbers cover row numbers such as 3. The joined source text must also match
        /// CellOrRange.
        /// </summary>
        private bool IsSimpleReferenceRange(FormulaNode left, FormulaNode right, int start, int end)
        {
            bool validEndpoints = (left.Kind == FormulaNodeKind.Reference || left.Kind == FormulaNodeKind.Name ||
                left.Kind == FormulaNodeKind.Number) && (right.Kind == FormulaNodeKind.Reference ||
                right.Kind == FormulaNodeKind.Name || right.Kind == FormulaNodeKind.Number);
            return validEndpoints && CellOrRange.IsMatch(Slice(start, end));
        }
    }
}
