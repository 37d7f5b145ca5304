/*
 * Scans a block of collected cells for modelling issues and returns one finding per issue, each
 * holding the cell and a short reason. Every cell is indexed by position so that neighbours can be
 * compared, but only cells inside the inclusive row band produce findings. Formula cells are
 * checked for error text, #REF!, external workbook links, the absence of references, stray numeric
 * literals, volatile calls and breaks in a run of matching formulas. Non-formula cells are checked
 * for whether they interrupt such a run. Each check runs only when its flag is set in the checks
 * mask.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FormulaTracer.Core
{
    public sealed class ModelCheckCell
    {
        /// <summary>
        /// Null strings become empty, and DisplayFormula falls back to FormulaA1 after FormulaA1
        /// has been normalized, so no text property is ever null.
        /// </summary>
        public ModelCheckCell(int row, int column, ModelCheckContentKind contentKind, string formulaA1 = null, string formulaR1C1 = null, string displayValue = null, string errorText = null, string displayFormula = null)
        {
            Row = row; Column = column; ContentKind = contentKind; FormulaA1 = formulaA1 ?? string.Empty; FormulaR1C1 = formulaR1C1 ?? string.Empty; DisplayValue = displayValue ?? string.Empty; ErrorText = errorText ?? string.Empty; DisplayFormula = displayFormula ?? FormulaA1;
        }
        public int Row { get; }
        public int Column { get; }
        public ModelCheckContentKind ContentKind { get; }
        public string FormulaA1 { get; }
        public string DisplayFormula { get; }
        public string FormulaR1C1 { get; }
        public string DisplayValue { get; }
        public string ErrorText { get; }
    }
    public sealed class ModelCheckFinding
    {
        /// <summary>
        /// Reason is never null; checks with nothing to add pass an empty string.
        /// </summary>
        internal ModelCheckFinding(ModelCheckKind kind, ModelCheckCell cell, string reason) { Kind = kind; Cell = cell; Reason = reason ?? string.Empty; }
        public ModelCheckKind Kind { get; }
        public ModelCheckCell Cell { get; }
        public string Reason { get; }
    }

    public sealed class ModelCheckEngine
    {
        /// <summary>
        /// While formula exclusions are on, literals with these values are never reported as
        /// hardcoded; -1 arrives here when a unary minus is applied to 1.
        /// </summary>
        private static readonly HashSet<decimal> AllowedFormulaConstants = new HashSet<decimal> { -1m, 0m, 1m, 4m, 12m };
        /// <summary>
        /// With exclusions on, these values are skipped when they are the right operand of a
        /// division; 10^2, 10^3, 10^6 and 10^9 are matched to their values too.
        /// </summary>
        private static readonly HashSet<decimal> AllowedDivisors = new HashSet<decimal> { 2m, 3m, 30m, 31m, 100m, 365m, 366m, 1000m, 1000000m, 1000000000m };
        /// <summary>
        /// With exclusions on, these values are skipped on either side of a multiplication.
        /// </summary>
        private static readonly HashSet<decimal> AllowedMultipliers = new HashSet<decimal> { 100m, 1000m, 1000000m, 1000000000m };
        /// <summary>
        /// Maps a function name, ignoring case, to the zero-based argument positions whose literals
        /// are not reported; in ROUND(A1, 2) the 2 sits at position 1 and is skipped, and for
        /// AGGREGATE the first two arguments are both skipped.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ISet<int>> AllowedNumericArguments = new Dictionary<string, ISet<int>>(StringComparer.OrdinalIgnoreCase)
        {
            {"MATCH", new HashSet<int>{2}}, {"XMATCH", new HashSet<int>{2}}, {"ROUND", new HashSet<int>{1}}, {"ROUNDUP", new HashSet<int>{1}},
            {"ROUNDDOWN", new HashSet<int>{1}}, {"MROUND", new HashSet<int>{1}}, {"SUBTOTAL", new HashSet<int>{0}}, {"AGGREGATE", new HashSet<int>{0,1}}
        };

        /// <summary>
        /// Function names reported by the volatile check, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> VolatileFunctions = new HashSet<string>(new[] { "OFFSET", "INDIRECT", "NOW", "TODAY", "RAND", "RANDBETWEEN" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Analyses rectangular model cells within an inclusive visible row band.</summary>
        public IReadOnlyList<ModelCheckFinding> Analyze(IEnumerable<ModelCheckCell> cells, int firstResultRow, int lastResultRow, ModelCheckChecks checks = ModelCheckChecks.All, bool ignoreLikelySpacerBlanks = true, bool useFormulaExclusions = true)
        {
            // Null input and null cells are dropped; a duplicate row and column pair makes
            // ToDictionary throw.
            var source = (cells ?? Enumerable.Empty<ModelCheckCell>()).Where(cell => cell != null).ToArray();
            var cellsByPosition = source.ToDictionary(cell => Key(cell.Row, cell.Column));
            var findings = new List<ModelCheckFinding>();
            foreach (var cell in source)
            {
                // Cells outside the band are skipped here but stay in the dictionary, so a row
                // just outside the band can still serve as a neighbour.
                if (cell.Row < firstResultRow || cell.Row > lastResultRow) continue;
                if (cell.ContentKind == ModelCheckContentKind.Formula)
                {
                    // A #REF! anywhere outside string literals marks the formula as broken and
                    // turns off parsing, the constant test and the hardcoded-constant test.
                    var isReferenceError = ContainsOutsideText(cell.FormulaA1, "#REF!");
                    FormulaParseResult parsed = null; var hasReference = false; var volatileFunctions = new string[0];
                    // The formula is parsed only when a parse-based check is requested; otherwise
                    // hasReference stays false and volatileFunctions stays empty.
                    if (!isReferenceError && ((checks & (ModelCheckChecks.ConstantFormulas | ModelCheckChecks.HardcodedConstantsInFormulas | ModelCheckChecks.VolatileFunctions)) != 0))
                    {
                        parsed = new FormulaParser().Parse(cell.FormulaA1);
                        hasReference = HasReference(parsed.Root);
                        // The tree walk upper-cases names, and they are then deduplicated and
                        // sorted, so =RAND()+now()+RAND() gives "NOW, RAND".
                        volatileFunctions = FindVolatileFunctions(parsed.Root).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
                    }
                    if ((checks & ModelCheckChecks.ExcelErrors) != 0 && !string.IsNullOrEmpty(cell.ErrorText)) findings.Add(new ModelCheckFinding(ModelCheckKind.ExcelError, cell, cell.ErrorText));
                    if ((checks & ModelCheckChecks.BrokenReferences) != 0 && isReferenceError) findings.Add(new ModelCheckFinding(ModelCheckKind.BrokenReference, cell, "#REF!"));
                    if ((checks & ModelCheckChecks.ExternalWorkbookReferences) != 0 && HasExternalWorkbookReference(cell.FormulaA1)) findings.Add(new ModelCheckFinding(ModelCheckKind.ExternalWorkbookReference, cell, string.Empty));
                    // A formula with no reference and no volatile call, such as =5*3, counts as
                    // constant; when no parse-based check is set this is true by default but is
                    // not reported, because the reporting flag is off.
                    var constant = !isReferenceError && !hasReference && volatileFunctions.Length == 0;
                    if ((checks & ModelCheckChecks.ConstantFormulas) != 0 && constant) findings.Add(new ModelCheckFinding(ModelCheckKind.ConstantFormula, cell, string.Empty));
                    // Constant formulas are not searched for literals, so =5*3 gets a single
                    // ConstantFormula finding; parsed is set here because this flag is part of the
                    // parse mask.
                    if (!isReferenceError && !constant && (checks & ModelCheckChecks.HardcodedConstantsInFormulas) != 0)
                    {
                        // Distinct removes only repeated text, so "5" and "5.0" would both be
                        // listed.
                        var hardcodedConstants = FindHardcodedConstants(parsed.Root, useFormulaExclusions).Distinct().ToArray();
                        if (hardcodedConstants.Length != 0) findings.Add(new ModelCheckFinding(ModelCheckKind.HardcodedConstantInFormula, cell, string.Join(", ", hardcodedConstants)));
                    }
                    if ((checks & ModelCheckChecks.VolatileFunctions) != 0 && volatileFunctions.Length != 0) findings.Add(new ModelCheckFinding(ModelCheckKind.VolatileFunction, cell, string.Join(", ", volatileFunctions)));
                    // Runs on each formula in the band whatever the other flags are, using only
                    // the neighbours' R1C1 text.
                    if ((checks & ModelCheckChecks.InconsistentFormulas) != 0 && IsIsolatedFormula(cellsByPosition, cell)) findings.Add(new ModelCheckFinding(ModelCheckKind.InconsistentFormula, cell, string.Empty));
                }
                else
                {
                    bool horizontal, vertical;
                    // Blanks and constants are considered only when they sit between matching
                    // formulas or, for constants, inside a two-cell gap between them.
                    if (!IsInterruptedPattern(cellsByPosition, cell, out horizontal, out vertical)) continue;
                    // Spacer detection applies to empty cells only, so a constant that interrupts
                    // a pattern is never treated as a spacer.
                    if (ignoreLikelySpacerBlanks && cell.ContentKind == ModelCheckContentKind.Empty && IsLikelySpacer(cellsByPosition, source, cell, horizontal, vertical)) continue;
                    // Any non-formula kind other than empty counts as a hardcode, and the
                    // displayed value becomes the reason.
                    var kind = cell.ContentKind == ModelCheckContentKind.Empty ? ModelCheckKind.BlankInterruption : ModelCheckKind.HardcodeInterruption;
                    if ((kind == ModelCheckKind.BlankInterruption && (checks & ModelCheckChecks.BlankInterruptions) != 0) || (kind == ModelCheckKind.HardcodeInterruption && (checks & ModelCheckChecks.HardcodeInterruptions) != 0)) findings.Add(new ModelCheckFinding(kind, cell, cell.DisplayValue));
                }
            }
            return findings;
        }

        private static bool IsIsolatedFormula(IDictionary<long, ModelCheckCell> cells, ModelCheckCell current)
        {
            if (string.IsNullOrEmpty(current.FormulaR1C1)) return false;
            // Flags a cell whose left and right neighbours share a formula it lacks, or whose
            // upper and lower neighbours do; if A5 and C5 match and B5 differs, B5 is flagged by
            // the first test.
            return IsDifferentBetweenMatchingFormulas(cells, current, 0, -1, 0, 1) || IsDifferentBetweenMatchingFormulas(cells, current, -1, 0, 1, 0);
        }
        /// <summary>
        /// first and last are the neighbours on opposite sides, and the offsets passed in choose
        /// the left and right pair or the upper and lower pair.
        /// </summary>
        private static bool IsDifferentBetweenMatchingFormulas(IDictionary<long, ModelCheckCell> cells, ModelCheckCell current, int firstRowOffset, int firstColumnOffset, int secondRowOffset, int secondColumnOffset)
        {
            ModelCheckCell first, last;
            // If either neighbour is missing from the collected cells, there is no finding.
            if (!cells.TryGetValue(Key(current.Row + firstRowOffset, current.Column + firstColumnOffset), out first) || !cells.TryGetValue(Key(current.Row + secondRowOffset, current.Column + secondColumnOffset), out last)) return false;
            // Both neighbours must be formulas with the same non-empty R1C1 text, compared
            // ignoring case.
            if (first.ContentKind != ModelCheckContentKind.Formula || last.ContentKind != ModelCheckContentKind.Formula || string.IsNullOrEmpty(first.FormulaR1C1) || !string.Equals(first.FormulaR1C1, last.FormulaR1C1, StringComparison.OrdinalIgnoreCase)) return false;
            return !string.Equals(current.FormulaR1C1, first.FormulaR1C1, StringComparison.OrdinalIgnoreCase);
        }
        private static bool IsInterruptedPattern(IDictionary<long, ModelCheckCell> cells, ModelCheckCell current, out bool horizontal, out bool vertical)
        {
            // A gap counts horizontally when the cells to its left and right hold the same
            // formula, and vertically when the cells above and below do.
            horizontal = MatchingFormulaPair(cells, current.Row, current.Column - 1, current.Row, current.Column + 1);
            vertical = MatchingFormulaPair(cells, current.Row - 1, current.Column, current.Row + 1, current.Column);
            if (current.ContentKind == ModelCheckContentKind.Constant)
            {
                // A constant also counts when it is one of two adjacent constants in a run, which
                // is checked in all four directions.
                horizontal = horizontal || TwoValueInterruption(cells, current, 0, -1) || TwoValueInterruption(cells, current, 0, 1);
                vertical = vertical || TwoValueInterruption(cells, current, -1, 0) || TwoValueInterruption(cells, current, 1, 0);
            }
            return horizontal || vertical;
        }

        private static bool TwoValueInterruption(IDictionary<long, ModelCheckCell> cells, ModelCheckCell current, int rowStep, int columnStep)
        {
            ModelCheckCell adjacent;
            if (!cells.TryGetValue(Key(current.Row + rowStep, current.Column + columnStep), out adjacent) || adjacent.ContentKind != ModelCheckContentKind.Constant) return false;
            // With step (0, -1) on column 3, column 2 must be a constant and columns 4 and 1 must
            // hold matching formulas, so each of two side-by-side constants is reported.
            return MatchingFormulaPair(cells, current.Row - rowStep, current.Column - columnStep, current.Row + rowStep * 2, current.Column + columnStep * 2);
        }

        private static bool IsLikelySpacer(IDictionary<long, ModelCheckCell> cells, IEnumerable<ModelCheckCell> source, ModelCheckCell current, bool horizontal, bool vertical)
        {
            // A gap in a row run with empty cells above and below, or a gap in a column run with
            // empty cells beside it, is taken as part of a blank line crossing the block.
            if (horizontal && IsEmpty(cells, current.Row - 1, current.Column) && IsEmpty(cells, current.Row + 1, current.Column)) return true;
            if (vertical && IsEmpty(cells, current.Row, current.Column - 1) && IsEmpty(cells, current.Row, current.Column + 1)) return true;
            // Failing that, the cell is a spacer when the gap blanks of its row, or of its column,
            // recur at a fixed spacing around it.
            if (horizontal && RepeatsAtRegularIntervals(source.Where(cell => cell.Row == current.Row && cell.ContentKind == ModelCheckContentKind.Empty && MatchingFormulaPair(cells, cell.Row, cell.Column - 1, cell.Row, cell.Column + 1)).Select(cell => cell.Column), current.Column)) return true;
            if (vertical && RepeatsAtRegularIntervals(source.Where(cell => cell.Column == current.Column && cell.ContentKind == ModelCheckContentKind.Empty && MatchingFormulaPair(cells, cell.Row - 1, cell.Column, cell.Row + 1, cell.Column)).Select(cell => cell.Row), current.Row)) return true;
            return false;
        }

        private static bool IsEmpty(IDictionary<long, ModelCheckCell> cells, int row, int column)
        {
            ModelCheckCell cell;
            // A position with no collected cell is not empty, so a missing neighbour never makes a
            // spacer.
            return cells.TryGetValue(Key(row, column), out cell) && cell.ContentKind == ModelCheckContentKind.Empty;
        }

        private static bool RepeatsAtRegularIntervals(IEnumerable<int> positions, int current)
        {
            // Positions are deduplicated and sorted before the current one is located, and an
            // absent current position gives false.
            var ordered = positions.Distinct().OrderBy(value => value).ToArray();
            var index = Array.IndexOf(ordered, current);
            if (index < 0) return false;
            // True when the current position is in the middle, at the end or at the start of three
            // equally spaced positions; for 4, 8 and 12 the step is 4 each time, while a step of
            // 1, meaning adjacent blanks, never qualifies.
            if (index > 0 && index + 1 < ordered.Length && ordered[index] - ordered[index - 1] == ordered[index + 1] - ordered[index] && ordered[index] - ordered[index - 1] > 1) return true;
            if (index > 1 && ordered[index] - ordered[index - 1] == ordered[index - 1] - ordered[index - 2] && ordered[index] - ordered[index - 1] > 1) return true;
            if (index + 2 < ordered.Length && ordered[index + 1] - ordered[index] == ordered[index + 2] - ordered[index + 1] && ordered[index + 1] - ordered[index] > 1) return true;
            return false;
        }

        private static bool MatchingFormulaPair(IDictionary<long, ModelCheckCell> cells, int firstRow, int firstColumn, int secondRow, int secondColumn)
        {
            ModelCheckCell first, second;
            // Both cells must exist, both must be formulas, and they must share non-empty R1C1
            // text ignoring case; swapping the two positions gives the same result.
            return cells.TryGetValue(Key(firstRow, firstColumn), out first) && cells.TryGetValue(Key(secondRow, secondColumn), out second)
                && first.ContentKind == ModelCheckContentKind.Formula && second.ContentKind == ModelCheckContentKind.Formula
                && !string.IsNullOrEmpty(first.FormulaR1C1) && string.Equals(first.FormulaR1C1, second.FormulaR1C1, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasReference(FormulaNode node)
        {
            if (node == null) return false;
            // A node of Unknown kind counts as a reference, which stops such a formula from being
            // called constant.
            if (node.Kind == FormulaNodeKind.Reference || node.Kind == FormulaNodeKind.Unknown) return true;
            // TRUE and FALSE are the only names not treated as references.
            if (node.Kind == FormulaNodeKind.Name && !string.Equals(node.Text, "TRUE", StringComparison.OrdinalIgnoreCase) && !string.Equals(node.Text, "FALSE", StringComparison.OrdinalIgnoreCase)) return true;
            return node.Children.Any(HasReference);
        }

        /// <summary>
        /// Yields reportable literal texts in tree order, and passes the nearest enclosing function
        /// and argument position down through operators and parentheses so that exclusions still
        /// apply inside an argument.
        /// </summary>
        private static IEnumerable<string> FindHardcodedConstants(FormulaNode node, bool useFormulaExclusions, string parentFunction = null, int argumentIndex = -1)
        {
            if (node == null) yield break;
            ISet<int> allowedArguments;
            // An excluded argument skips its whole subtree, so in ROUND(A1, 2+3) neither 2 nor 3
            // is reported.
            if (useFormulaExclusions && !string.IsNullOrEmpty(parentFunction) && AllowedNumericArguments.TryGetValue(parentFunction, out allowedArguments) && allowedArguments.Contains(argumentIndex)) yield break;
            // In A1/1000 the divisor is skipped, but in 1000/A1 the 1000 is reported because only
            // the right operand of a division is checked against the list; both operands of a
            // multiplication are checked.
            if (useFormulaExclusions && node.Kind == FormulaNodeKind.BinaryOperator && (node.Label == "/" || node.Label == "*") && node.Children.Count == 2)
            {
                for (var index = 0; index < 2; index++)
                {
                    var child = node.Children[index];
                    if ((node.Label == "/" && index == 1 && IsAllowedScale(child, AllowedDivisors)) || (node.Label == "*" && IsAllowedScale(child, AllowedMultipliers))) continue;
                    // Operands that are not skipped are searched with the same function context.
                    foreach (var value in FindHardcodedConstants(child, useFormulaExclusions, parentFunction, argumentIndex)) yield return value;
                }
                yield break;
            }
            if (node.Kind == FormulaNodeKind.UnaryOperator && node.Children.Count == 1 && node.Children[0].Kind == FormulaNodeKind.Number)
            {
                // A negated literal is reported with its sign, so -1 falls in the allowed set
                // while -2 is reported as "-2".
                var text = node.Label == "-" ? "-" + node.Children[0].Text : node.Children[0].Text;
                if (IsReportableNumber(text, useFormulaExclusions)) yield return text;
                yield break;
            }
            if (node.Kind == FormulaNodeKind.Number)
            {
                if (IsReportableNumber(node.Text, useFormulaExclusions)) yield return node.Text;
                yield break;
            }
            // The children of a function carry its name and their own zero-based index; other
            // nodes pass on the current context unchanged.
            if (node.Kind == FormulaNodeKind.Function)
                for (var index = 0; index < node.Children.Count; index++) foreach (var value in FindHardcodedConstants(node.Children[index], useFormulaExclusions, node.Label, index)) yield return value;
            else foreach (var child in node.Children) foreach (var value in FindHardcodedConstants(child, useFormulaExclusions, parentFunction, argumentIndex)) yield return value;
        }

        private static bool IsReportableNumber(string text, bool useFormulaExclusions)
        {
            decimal value;
            // Text that cannot be parsed is never reported; with exclusions off, every number that
            // parses is reported.
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && (!useFormulaExclusions || !AllowedFormulaConstants.Contains(value));
        }

        private static bool IsAllowedScale(FormulaNode node, ISet<decimal> allowed)
        {
            while (node != null && (node.Kind == FormulaNodeKind.Parenthesized || (node.Kind == FormulaNodeKind.UnaryOperator && node.Label == "+")) && node.Children.Count == 1) node = node.Children[0];
            // Parentheses and unary plus are removed first, so A1/(1000) and A1/+1000 both count
            // as scales.
            if (node == null) return false;
            decimal value;
            if (node.Kind == FormulaNodeKind.Number && decimal.TryParse(node.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return allowed.Contains(value);
            // Besides a plain number, only 10 raised to 2, 3, 6 or 9 is recognized, and each power
            // counts only when its value is in the given set; 10^2 therefore counts as a divisor
            // but not as a multiplier.
            if (node.Kind != FormulaNodeKind.BinaryOperator || node.Label != "^" || node.Children.Count != 2) return false;
            if (!IsExactNumber(node.Children[0], 10m)) return false;
            if (IsExactNumber(node.Children[1], 2m) && allowed.Contains(100m)) return true;
            if (IsExactNumber(node.Children[1], 3m) && allowed.Contains(1000m)) return true;
            if (IsExactNumber(node.Children[1], 6m) && allowed.Contains(1000000m)) return true;
            return IsExactNumber(node.Children[1], 9m) && allowed.Contains(1000000000m);
        }

        private static bool IsExactNumber(FormulaNode node, decimal expected)
        {
            decimal value;
            // Compares decimal values, so text such as 10.0 matches 10.
            return node != null && node.Kind == FormulaNodeKind.Number && decimal.TryParse(node.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value == expected;
        }

        private static IEnumerable<string> FindVolatileFunctions(FormulaNode node)
        {
            if (node == null) yield break;
            // Labels are upper-cased so that the same function written in different cases merges
            // into one result.
            if (node.Kind == FormulaNodeKind.Function && VolatileFunctions.Contains(node.Label)) yield return node.Label.ToUpperInvariant();
            foreach (var child in node.Children) foreach (var value in FindVolatileFunctions(child)) yield return value;
        }

        private static bool ContainsOutsideText(string formula, string expected)
        {
            var inText = false;
            // The scan stops once the remaining text is shorter than the target, because no match
            // can start there; the comparison ignores case.
            for (var index = 0; index <= (formula ?? string.Empty).Length - expected.Length; index++)
            {
                // A doubled quote inside a string is skipped as an escaped quote, and any other
                // quote switches the string state.
                if (formula[index] == '"') { if (inText && index + 1 < formula.Length && formula[index + 1] == '"') index++; else inText = !inText; }
                if (!inText && index <= formula.Length - expected.Length && string.Compare(formula, index, expected, 0, expected.Length, StringComparison.OrdinalIgnoreCase) == 0) return true;
            }
            return false;
        }
        /// <summary>
        /// A workbook reference needs a [ … ] pair followed by ! outside quotes, as in
        /// [Book.xlsx]Sheet1!A1. Brackets without a sheet marker do not count, and a delimiter
        /// outside a quoted sheet name ends the pair, so Table1[Col]+Sheet2!A1 does not count.
        /// </summary>
        private static bool HasExternalWorkbookReference(string formula)
        {
            // bracket and closeBracket hold the positions of the latest '[' and of the ']' after
            // it, with -1 meaning none; inName tracks apostrophe-quoted sheet names.
            var inText = false; var inName = false; var bracket = -1; var closeBracket = -1;
            for (var index = 0; index < (formula ?? string.Empty).Length; index++)
            {
                var character = formula[index];
                if (character == '"') { if (inText && index + 1 < formula.Length && formula[index + 1] == '"') index++; else inText = !inText; continue; }
                if (inText) continue;
                if (character == '\'') inName = !inName;
                // Once a pair is closed, a delimiter outside a quoted sheet name discards it, and
                // this happens before the same character's bracket handling below.
                if (!inName && closeBracket > bracket && FormulaLexer.IsDelimiter(character)) bracket = closeBracket = -1;
                // A new '[' restarts the pair, and a '!' counts only after a ']' that follows the
                // current '['.
                if (character == '[') bracket = index; else if (character == ']' && bracket >= 0) closeBracket = index; else if (character == '!' && bracket >= 0 && closeBracket > bracket) return true;
            }
            return false;
        }
        /// <summary>
        /// Packs the key the same way as the classifier: the row is shifted above bit 20 and the
        /// column sits in the low bits.
        /// </summary>
        private static long Key(int row, int column) { return ((long)row << 20) | (uint)column; }
    }
}
