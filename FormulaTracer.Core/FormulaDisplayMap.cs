/*
 * Pairs the invariant formula Excel stores with the text the workbook shows in its own locale, so
 * that spans, function names and whole expressions can be shown in local spelling. The constructor
 * lexes both formulas and decides whether their tokens pair one to one. Separately, it pairs
 * function names by their order of appearance. TryMapSpan moves an invariant span onto
 * DisplayFormula, and only when the tokens paired. DisplayElement tries a whole-formula match,
 * then a mapped span, then a function name, and last TranslateExpression, which rewrites function
 * names, decimal points and separators token by token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FormulaTracer.Core
{
    /// <summary>Translates Excel's invariant formula spelling into the current locale.</summary>
    public sealed class FormulaDisplayMap
    {
        private readonly string _formula;
        private readonly IReadOnlyList<FormulaToken> _source;
        private readonly IReadOnlyList<FormulaToken> _local;
        /// <summary>
        /// Maps an invariant function name, both with and without its _xlfn./_xlws. prefixes, to
        /// its displayed name; keys compare case-insensitively.
        /// </summary>
        private readonly Dictionary<string, string> _functions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Creates a locale-aware view of a formula.</summary>
        public FormulaDisplayMap(string formula, string displayFormula, string decimalSeparator = ".")
        {
            _formula = formula ?? string.Empty;
            DecimalSeparator = decimalSeparator;
            // A null formula is treated as empty, and an empty display formula falls back to the
            // invariant text, which then pairs with itself.
            DisplayFormula = string.IsNullOrEmpty(displayFormula)
                ? _formula
                : displayFormula;
            _source = new FormulaLexer(_formula).Lex();
            // The display text is lexed after decimal normalization, which keeps its length, so
            // positions in _local index DisplayFormula directly.
            _local = new FormulaLexer(NormalizeDecimal(DisplayFormula, decimalSeparator)).Lex();
            // Tokens pair only when counts and kinds match position by position. Words, errors,
            // numbers and separators may differ in text because the locale respells them; every
            // other kind must match exactly.
            IsAligned = _source.Count == _local.Count;
            if (IsAligned)
            {
                for (int i = 0; i < _source.Count; i++)
                {
                    if (_source[i].Kind != _local[i].Kind)
                    {
                        IsAligned = false;
                        break;
                    }
                    FormulaTokenKind kind = _source[i].Kind;
                    if (kind == FormulaTokenKind.Word ||
                        kind == FormulaTokenKind.Error ||
                        kind == FormulaTokenKind.Number ||
                        kind == FormulaTokenKind.Separator)
                    {
                        continue;
                    }
                    if (_source[i].Text != _local[i].Text)
                    {
                        IsAligned = false;
                        break;
                    }
                }
            }

            // Function names are paired by order even when IsAligned is false. If the two formulas
            // show different numbers of calls, no names are mapped at all.
            List<FormulaToken> sourceFunctions = FunctionTokens(_source);
            List<FormulaToken> localFunctions = FunctionTokens(_local);
            if (sourceFunctions.Count != localFunctions.Count) return;
            for (int i = 0; i < sourceFunctions.Count; i++)
            {
                string local = DisplayFormula.Substring(
                    localFunctions[i].Start,
                    localFunctions[i].Length);
                // Both the full and the prefix-stripped invariant name point at the displayed
                // name, so "_xlfn.CONCAT" and "CONCAT" find the same entry. A repeated name keeps
                // its last pairing.
                _functions[sourceFunctions[i].Text] = local;
                _functions[StripPrefix(sourceFunctions[i].Text)] = StripPrefix(local);
            }
        }

        /// <summary>Gets the text used by the current workbook locale.</summary>
        public string DisplayFormula { get; }
        /// <summary>Gets the local decimal separator represented by dots in the model.</summary>
        public string DecimalSeparator { get; }
        /// <summary>Gets whether the invariant and displayed formula tokens could be paired.</summary>
        public bool IsAligned { get; private set; }

        /// <summary>Maps an Excel token span into the coordinate system of DisplayFormula.</summary>
        public bool TryMapSpan(int start, int length, out int displayStart, out int displayLength)
        {
            displayStart = -1;
            displayLength = 0;
            // Fails when tokens did not pair, since _local indexes would then mean nothing. A span
            // must also start at some token's start and end at some token's end, so a span that
            // cuts through a token fails.
            if (!IsAligned || start < 0 || length <= 0) return false;
            int first = -1;
            int last = -1;
            for (int i = 0; i < _source.Count; i++)
            {
                // When several tokens match, the later index wins.
                if (_source[i].Start == start) first = i;
                if (_source[i].End == start + length) last = i;
            }
            // last < first rejects a span whose end token lies before its start token.
            if (first < 0 || last < first) return false;
            // For example, if source tokens 2 to 4 cover offsets 5 to 12 and local tokens 2 to 4
            // start at 7 and end at 16, the result is start 7, length 9, because End is exclusive.
            displayStart = _local[first].Start;
            displayLength = _local[last].End - displayStart;
            return true;
        }

        /// <summary>Translates a standalone Excel formula element.</summary>
        public string DisplayElement(string element, int start, int length)
        {
            // The whole invariant formula maps to the whole display text even when tokens did not
            // pair.
            if (element == _formula && start == 0 && length == _formula.Length)
                return DisplayFormula;
            int mappedStart;
            int mappedLength;
            // Token mapping is tried only when the element is the exact text at that span of the
            // invariant formula; otherwise the span does not describe this element.
            if (start >= 0 && start + length <= _formula.Length &&
                element == _formula.Substring(start, length) &&
                TryMapSpan(start, length, out mappedStart, out mappedLength))
            {
                return DisplayFormula.Substring(mappedStart, mappedLength);
            }
            string functionName;
            // A null element is looked up as an empty string, then passed on as null, and
            // TranslateExpression returns it unchanged.
            if (_functions.TryGetValue(element ?? string.Empty, out functionName))
                return functionName;
            return TranslateExpression(element);
        }

        /// <summary>Translates reference text found inside LET or LAMBDA argument expressions.</summary>
        public string TranslateExpression(string expression)
        {
            if (string.IsNullOrEmpty(expression)) return expression;
            // Lexed on its own, so token positions index expression, not the stored formula.
            IReadOnlyList<FormulaToken> tokens = new FormulaLexer(expression).Lex();
            StringBuilder translated = new StringBuilder();
            int cursor = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                FormulaToken token = tokens[i];
                string display = token.Text;
                // A word becomes a local function name only when the next token is an opening
                // parenthesis and the name was paired in the constructor. A word that ends the
                // expression is never renamed.
                if (token.Kind == FormulaTokenKind.Word && i + 1 < tokens.Count)
                {
                    string functionName;
                    if (tokens[i + 1].Kind == FormulaTokenKind.LeftParenthesis &&
                        _functions.TryGetValue(token.Text, out functionName))
                    {
                        display = functionName;
                    }
                }
                else if (token.Kind == FormulaTokenKind.Number && DecimalSeparator == ",")
                {
                    display = display.Replace('.', ',');
                }
                else if (token.Kind == FormulaTokenKind.Separator)
                {
                    // Every separator takes the displayed text of the first separator in the
                    // paired formulas, so all separators in the expression become that same text.
                    // They stay as written when tokens did not pair or the formula has no
                    // separator.
                    for (int j = 0; IsAligned && j < _source.Count; j++)
                    {
                        if (_source[j].Kind == FormulaTokenKind.Separator)
                        {
                            display = _local[j].Text;
                            break;
                        }
                    }
                }
                translated.Append(expression.Substring(cursor, token.Start - cursor));
                translated.Append(display);
                cursor = token.End;
            }
            translated.Append(expression.Substring(cursor));
            return translated.ToString();
        }

        /// <summary>Maps explanation spans to the displayed formula.</summary>
        public IReadOnlyList<FormulaReferenceSpan> MapHighlights(
            IEnumerable<FormulaReferenceSpan> spans)
        {
            List<FormulaReferenceSpan> mapped = new List<FormulaReferenceSpan>();
            // A null sequence gives an empty list. Spans that cannot be mapped are dropped, so the
            // result can be shorter than the input while keeping its order.
            foreach (FormulaReferenceSpan span in spans ?? Enumerable.Empty<FormulaReferenceSpan>())
            {
                int start;
                int length;
                if (TryMapSpan(span.Start, span.Length, out start, out length))
                    mapped.Add(new FormulaReferenceSpan(start, length));
            }
            return mapped;
        }

        private static string StripPrefix(string value)
        {
            // Strips stacked prefixes, so "_xlfn._xlws.SORT" becomes "SORT". Unlike the expander's
            // NormalizeName, it leaves _xlpm. in place.
            while (value.StartsWith("_xlfn.", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("_xlws.", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(value.IndexOf('.') + 1);
            }
            return value;
        }

        private static List<FormulaToken> FunctionTokens(IReadOnlyList<FormulaToken> tokens)
        {
            List<FormulaToken> result = new List<FormulaToken>();
            // A word counts as a function name only when the very next token is an opening
            // parenthesis; the last token never qualifies.
            for (int i = 0; i + 1 < tokens.Count; i++)
            {
                if (tokens[i].Kind == FormulaTokenKind.Word &&
                    tokens[i + 1].Kind == FormulaTokenKind.LeftParenthesis)
                {
                    result.Add(tokens[i]);
                }
            }
            return result;
        }

        private static string NormalizeDecimal(string formula, string separator)
        {
            // Only comma-decimal locales are changed. Characters are replaced in place, so the
            // result keeps the input's length and every position still matches DisplayFormula.
            if (separator != ",") return formula;
            char[] characters = formula.ToCharArray();
            char quote = '\0';
            int squareBrackets = 0;
            for (int i = 0; i < characters.Length; i++)
            {
                char c = characters[i];
                // Nothing inside double- or single-quoted text changes. A doubled quote is an
                // escaped quote and does not end the quoted run.
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        if (i + 1 < characters.Length && characters[i + 1] == quote) i++;
                        else quote = '\0';
                    }
                    continue;
                }
                if (c == '"' || c == '\'')
                {
                    quote = c;
                    continue;
                }
                // Commas inside square brackets are left alone.
                if (c == '[') squareBrackets++;
                if (c == ']') squareBrackets--;
                // Only a comma followed by a digit can be a decimal comma.
                if (squareBrackets != 0 || c != ',' ||
                    i + 1 >= characters.Length || !char.IsDigit(characters[i + 1]))
                {
                    continue;
                }
                // The comma becomes a dot when it starts the text or follows a digit, a
                // parenthesis, an operator, an equals sign or a semicolon. For example,
                // "=ROUND(2,5;0)" becomes "=ROUND(2.5;0)", while the semicolon stays.
                if (i == 0 || char.IsDigit(characters[i - 1]) ||
                    "=()+-*/^&<>;".IndexOf(characters[i - 1]) >= 0)
                    characters[i] = '.';
            }
            return new string(characters);
        }
    }
}
