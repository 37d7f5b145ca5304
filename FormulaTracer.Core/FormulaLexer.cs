/*
 * Splits formula text into a flat token list for parsing, and each token keeps its text and start
 * offset. Lex walks the string once with a shared cursor, _position. Whitespace is skipped,
 * punctuation becomes single-character tokens, and the Read helpers consume quoted text, error
 * literals, quoted sheet references, operators and words, each moving the cursor past what it
 * reads. Words that parse as invariant-culture numbers become Number tokens, and an End token
 * closes the list. The cursor is never reset, so a second Lex call on the same instance returns
 * only the End token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FormulaTracer.Core
{
    internal sealed class FormulaLexer
    {
        private readonly string _formula;
        private int _position;

        internal FormulaLexer(string formula)
        {
            _formula = formula ?? string.Empty;
        }

        internal IReadOnlyList<FormulaToken> Lex()
        {
            var tokens = new List<FormulaToken>();
            while (_position < _formula.Length)
            {
                var value = _formula[_position];
                if (char.IsWhiteSpace(value))
                {
                    _position++;
                    continue;
                }

                var start = _position;
                switch (value)
                {
                    case '(':
                        tokens.Add(Single(FormulaTokenKind.LeftParenthesis));
                        continue;
                    case ')':
                        tokens.Add(Single(FormulaTokenKind.RightParenthesis));
                        continue;
                    case ',':
                    // Both comma and semicolon count as argument separators, covering either
                    // list-separator convention.
                    case ';':
                        tokens.Add(Single(FormulaTokenKind.Separator));
                        continue;
                    case '%':
                        tokens.Add(Single(FormulaTokenKind.Percent));
                        continue;
                    case '"':
                        tokens.Add(ReadText());
                        continue;
                    case '#':
                        tokens.Add(ReadError());
                        continue;
                    case '\'':
                        tokens.Add(ReadQuotedReference());
                        continue;
                    case '+':
                    case '-':
                    case '*':
                    case '/':
                    case '^':
                    case '&':
                    case '=':
                    case '<':
                    case '>':
                    case ':':
                    // '$' is listed here but IsOperatorStart rejects it, so it falls through to
                    // ReadWord and anchored addresses such as $A$1 stay inside one word.
                    case '$':
                        if (IsOperatorStart(value))
                        {
                            tokens.Add(ReadOperator());
                            continue;
                        }

                        break;
                }

                // Anything else, such as A1, Sheet1!A1, SUM or 1.5, is read as a word. '!' and '.'
                // are not delimiters, so they stay inside it.
                var word = ReadWord();
                if (IsInvariantNumber(word.Text))
                {
                    word = new FormulaToken(FormulaTokenKind.Number, word.Text, start);
                }
                tokens.Add(word);
            }

            // The End token sits at the formula's length and has empty text.
            tokens.Add(new FormulaToken(FormulaTokenKind.End, string.Empty, _position));
            return tokens;
        }

        private FormulaToken Single(FormulaTokenKind kind)
        {
            var start = _position++;
            return new FormulaToken(kind, _formula.Substring(start, 1), start);
        }

        private FormulaToken ReadText()
        {
            var start = _position++;
            while (_position < _formula.Length)
            {
                if (_formula[_position] == '"')
                {
                    _position++;
                    // A doubled quote is an escaped quote inside the text, not its end. An
                    // unterminated string runs to the end of the formula, and the token keeps its
                    // quotes.
                    if (_position < _formula.Length && _formula[_position] == '"')
                    {
                        _position++;
                        continue;
                    }
                    break;
                }
                _position++;
            }

            return new FormulaToken(FormulaTokenKind.Text, Slice(start), start);
        }

        /// <summary>
        /// An error literal such as #REF! runs until the next delimiter, so "!" and letters stay
        /// inside it. The '/' of #N/A and #DIV/0! stays inside it too.
        /// </summary>
        private FormulaToken ReadError()
        {
            var start = _position++;
            // '/' is a delimiter, but it is let through when the text so far is #N or #DIV in any
            // case. Example: for #DIV/0!, the text at '/' is #DIV, so reading continues to the
            // final '!'.
            while (_position < _formula.Length && (!IsDelimiter(_formula[_position]) || (_formula[_position] == '/' &&
                (string.Equals(Slice(start), "#N", StringComparison.OrdinalIgnoreCase) || string.Equals(Slice(start), "#DIV", StringComparison.OrdinalIgnoreCase)))))
            {
                _position++;
            }

            return new FormulaToken(FormulaTokenKind.Error, Slice(start), start);
        }

        private FormulaToken ReadQuotedReference()
        {
            var start = _position++;
            while (_position < _formula.Length)
            {
                if (_formula[_position] == '\'')
                {
                    _position++;
                    if (_position < _formula.Length && _formula[_position] == '\'')
                    {
                        _position++;
                        continue;
                    }
                    break;
                }
                _position++;
            }

            // After the closing quote the token runs on to the next delimiter, so 'My Sheet'!A1
            // becomes one Word token. A range part after ':' becomes a separate token because ':'
            // is a delimiter.
            while (_position < _formula.Length && !IsDelimiter(_formula[_position]))
            {
                _position++;
            }

            return new FormulaToken(FormulaTokenKind.Word, Slice(start), start);
        }

        private FormulaToken ReadOperator()
        {
            var start = _position++;
            if (_position < _formula.Length)
            {
                // The guard above ensures a second character exists. Only <=, >= and <> are
                // two-character operators, so two '=' in a row give two tokens.
                var two = _formula.Substring(start, 2);
                if (two == "<=" || two == ">=" || two == "<>")
                {
                    _position++;
                }
            }

            return new FormulaToken(FormulaTokenKind.Operator, Slice(start), start);
        }

        private FormulaToken ReadWord()
        {
            var start = _position;
            var bracketDepth = 0;
            while (_position < _formula.Length)
            {
                var value = _formula[_position];
                // Delimiters inside square brackets do not end the word, and brackets nest. A
                // prefix like [My Book.xlsx]Data!A1, or a bracketed name containing spaces or
                // commas, therefore stays in one token.
                if (value == '[')
                {
                    bracketDepth++;
                }
                else if (value == ']' && bracketDepth > 0)
                {
                    bracketDepth--;
                }
                else if (bracketDepth == 0 && IsDelimiter(value) && !IsExponentSign(start, value))
                {
                    break;
                }

                _position++;
            }

            // Guarantees at least one character is consumed, so Lex always advances.
            if (_position == start)
            {
                _position++;
            }

            return new FormulaToken(FormulaTokenKind.Word, Slice(start), start);
        }

        private string Slice(int start)
        {
            return _formula.Substring(start, _position - start);
        }

        internal static bool IsDelimiter(char value)
        {
            return char.IsWhiteSpace(value) ||
                value == '(' || value == ')' || value == ',' || value == ';' || value == '%' ||
                value == '"' || IsOperatorStart(value);
        }

        private static bool IsOperatorStart(char value)
        {
            switch (value)
            {
                case '+':
                case '-':
                case '*':
                case '/':
                case '^':
                case '&':
                case '=':
                case '<':
                case '>':
                case ':':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A sign right after the "E" of a number such as 1E-5 belongs to its exponent.
        /// </summary>
        private bool IsExponentSign(int start, char value)
        {
            // Example: in 1E-5, at '-' the text so far is 1E, and the part before E is a number.
            // The sign is therefore kept, and the whole word 1E-5 later becomes a Number token.
            if (value != '+' && value != '-') return false;
            var text = Slice(start);
            return text.Length > 1 && char.ToUpperInvariant(text[text.Length - 1]) == 'E' &&
                IsInvariantNumber(text.Substring(0, text.Length - 1));
        }

        /// <summary>
        /// NumberStyles.Float with the invariant culture accepts forms such as 12, .5 and 1E-5 with
        /// '.' as the decimal point, whatever the machine's culture.
        /// </summary>
        private static bool IsInvariantNumber(string text)
        {
            double value;
            return !string.IsNullOrEmpty(text) &&
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
