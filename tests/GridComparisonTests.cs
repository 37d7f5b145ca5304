/*
 * Covers the comparison helpers behind grid diffing: value comparison across kinds and cultures,
 * boolean mask building and broadcasting, and spacer-aware block detection. It also covers formula
 * and value comparison of two grids, insertion alignment by rows and columns, and token-level text
 * highlighting. F and V build cells holding either a formula or a plain value. Before and After
 * differ in one input value, one changed value, and two changed formulas, and Blocks renders each
 * difference as "row,column heightxwidth".
 */
using System;
using System.Globalization;
using System.Linq;
using FormulaTracer.Core;
using Xunit;

namespace FormulaTracer.Tests
{
    public class GridComparisonTests
    {
        /// <summary>
        /// F gives every formula cell the value 0.0, so formula cells never differ by value.
        /// </summary>
        private static SpreadsheetCell F(string formula) { return new SpreadsheetCell(formula, null, 0.0); }
        private static SpreadsheetCell V(object value) { return new SpreadsheetCell(null, null, value); }

        /// <summary>
        /// Null is expected to equal both 0.0 and "", and the text "10" is compared as a number
        /// against 5.0. "abc" and "ABC" are not unequal, and an unknown operator gives false.
        /// </summary>
        [Theory]
        [InlineData(null, 0.0, "=", true)]
        [InlineData(null, "", "=", true)]
        [InlineData(5.0, "10", "<", true)]
        [InlineData(true, false, ">", true)]
        [InlineData("abc", "ABC", "<>", false)]
        [InlineData("a", "b", "?", false)]
        public void CompareValuesAcrossKinds(object left, object right, string operation, bool expected)
        {
            Assert.Equal(expected, FormulaValueComparer.Compare(left, right, operation));
        }

        [Fact]
        public void CompareReadsDecimalTextWhereTheDotGroupsThousands()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under de-DE the dot groups thousands, yet "1.5" is still expected to read as 1.5.
            // The finally block restores the culture so later tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(FormulaValueComparer.Compare("1.5", 2.0, "<"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MasksNormalizeConvertAndCombine()
        {
            // The vector's lower bound is 1 rather than 0. Shaped as 3x1, its values 1, 0.0 and
            // true become the mask true, false, true.
            Array vector = Array.CreateInstance(typeof(object), new[] { 3 }, new[] { 1 });
            vector.SetValue(1, 1); vector.SetValue(0.0, 2); vector.SetValue(true, 3);
            object[,] column = FormulaArrayMaskCombiner.NormalizeValues(vector, 3, 1);
            Assert.True(FormulaArrayMaskCombiner.TryConvertValuesToMask(column, out bool[,] rows));
            Assert.True(FormulaArrayMaskCombiner.TryConvertValuesToMask(FormulaArrayMaskCombiner.NormalizeValues(new object[] { true, false }), out bool[,] columns));
            // A 3x1 column and a 1x2 row broadcast to 3x2.
            Assert.True(FormulaArrayMaskCombiner.TryGetBroadcastSize(3, 1, 1, 2, out int height, out int width));
            Assert.Equal((3, 2), (height, width));

            Assert.True(FormulaArrayMaskCombiner.TryCombine(new[] { rows, columns }, height, width, out bool[,] combined));

            // Each cell is the AND of its row's and column's mask value. For example, row 1 (true)
            // with column 2 (false) gives false.
            Assert.Equal(new[,] { { true, false }, { false, false }, { true, false } }, combined);
            Assert.Equal(new[,] { { false, true }, { true, true }, { false, true } }, FormulaArrayMaskCombiner.Negate(combined));
            Assert.Equal(new object[,] { { 7 } }, FormulaArrayMaskCombiner.NormalizeValues(7));
        }

        [Fact]
        public void MasksRejectBadShapesAndValues()
        {
            // A flat array of four values with a 2x2 shape, a three-dimensional array, and an
            // empty array are all refused with null.
            Assert.Null(FormulaArrayMaskCombiner.NormalizeValues(new object[] { 1, 2, 3, 4 }, 2, 2));
            Assert.Null(FormulaArrayMaskCombiner.NormalizeValues(new object[1, 1, 1]));
            Assert.Null(FormulaArrayMaskCombiner.NormalizeValues(new object[0]));
            // 2 and the text "1" do not convert to a mask entry, and a failed conversion leaves
            // the mask null.
            Assert.False(FormulaArrayMaskCombiner.TryConvertValuesToMask(new object[,] { { 1, 2 } }, out bool[,] mask));
            Assert.Null(mask);
            Assert.False(FormulaArrayMaskCombiner.TryConvertValuesToMask(new object[,] { { "1" } }, out _));
            // A 2x3 and a 3x3 shape do not broadcast, and the out size is zeroed. Broadcasting
            // 10000x1 with 1x10000 would give 100,000,000 cells and is refused.
            Assert.False(FormulaArrayMaskCombiner.TryGetBroadcastSize(2, 3, 3, 3, out int rows, out _));
            Assert.Equal(0, rows);
            Assert.False(FormulaArrayMaskCombiner.TryGetBroadcastSize(10000, 1, 1, 10000, out rows, out _));
            // A 2x2 mask cannot fill a 3x2 target, and combined is left null.
            Assert.False(FormulaArrayMaskCombiner.TryCombine(new[] { new bool[2, 2] }, 3, 2, out bool[,] combined));
            Assert.Null(combined);
        }

        [Fact]
        public void DetectFindsStrideAfterSpacers()
        {
            // The second line is true at offsets 0, 2, 4, 6 and 7 with single spacers between.
            // This gives stride 2, targets 2, 4 and 6, and an end offset of 6.
            SmartBlockPattern pattern = SmartBlockBoundaryDetector.Detect(new[]
            {
                new[] { false, true, true },
                new[] { true, false, true, false, true, false, true, true }
            });

            Assert.Equal((1, 2, 6), (pattern.SupportLineIndex, pattern.Stride, pattern.EndOffset));
            Assert.Equal(new[] { 2, 4, 6 }, pattern.TargetOffsets);
            Assert.False(pattern.IsContiguousFromAnchor);
        }

        [Fact]
        public void DetectAppliesSpacerLimit()
        {
            // With no spacer, the run is contiguous from the anchor. A spacer limit of 0 rejects a
            // single gap, and two gaps in a row give no pattern under the default limit.
            Assert.True(SmartBlockBoundaryDetector.Detect(new[] { new[] { true, true, true, false } }).IsContiguousFromAnchor);
            Assert.Null(SmartBlockBoundaryDetector.Detect(new[] { new[] { true, false, true } }, 0));
            Assert.Null(SmartBlockBoundaryDetector.Detect(new[] { new[] { true, false, false, true } }));
            // A lone target after one spacer gives stride 1 and a single target at offset 2.
            SmartBlockPattern lone = SmartBlockBoundaryDetector.Detect(new[] { new[] { true, false, true, false, false } });
            Assert.Equal(1, lone.Stride);
            Assert.Equal(new[] { 2 }, lone.TargetOffsets);
            Assert.Throws<ArgumentOutOfRangeException>(() => SmartBlockBoundaryDetector.Detect(new bool[0][], -1));
        }

        /// <summary>
        /// After changes B1 from 1.0 to 1.05 and B3 from 3.0 to 4.0. It changes C1 and C2 to
        /// multiply by 3, with C2 written in lowercase; C3 is unchanged.
        /// </summary>
        private static readonly SpreadsheetCell[,] Before =
        {
            { V("Name"), V(1.0), F("=RC[-1]*2") },
            { V("Cost"), V(2.0), F("=RC[-1]*2") },
            { V("Tax"), V(3.0), F("=RC[-1]*2") }
        };
        private static readonly SpreadsheetCell[,] After =
        {
            { V("Name"), V(1.05), F("=RC[-1]*3") },
            { V("Cost"), V(2.0), F("=rc[-1]*3") },
            { V("Tax"), V(4.0), F("=RC[-1]*2") }
        };

        private static string[] Blocks(SpreadsheetCompareMode mode, bool ignoreInputs, double tolerance)
        {
            return SpreadsheetComparisonEngine.Compare(Before, After, mode, ignoreInputs, tolerance)
                .Select(d => d.Row + "," + d.Column + " " + d.RowCount + "x" + d.ColumnCount).ToArray();
        }

        [Fact]
        public void CompareFindsFormulaBlocks()
        {
            // In formulas mode, the 0.05 change on B1 is reported even with tolerance 0.1. C1 and
            // C2 merge into one 2x1 block despite the lowercase "rc". Ignoring inputs leaves only
            // the formula block.
            Assert.Equal(new[] { "0,1 1x1", "0,2 2x1", "2,1 1x1" }, Blocks(SpreadsheetCompareMode.Formulas, false, 0.1));
            Assert.Equal(new[] { "0,2 2x1" }, Blocks(SpreadsheetCompareMode.Formulas, true, 0));
        }

        [Fact]
        public void CompareValuesUsesTolerance()
        {
            // With tolerance 0, both input changes appear. With 0.1, the 0.05 change on B1 drops
            // out while the 1.0 change on B3 stays.
            Assert.Equal(new[] { "0,1 1x1", "2,1 1x1" }, Blocks(SpreadsheetCompareMode.Values, true, 0));
            Assert.Equal(new[] { "2,1 1x1" }, Blocks(SpreadsheetCompareMode.Values, false, 0.1));
            Assert.Throws<ArgumentOutOfRangeException>(() => Blocks(SpreadsheetCompareMode.Values, false, double.NaN));
            // A NaN tolerance and grids of different shapes are rejected.
            Assert.Throws<ArgumentException>(() => SpreadsheetComparisonEngine.Compare(Before, new SpreadsheetCell[3, 2], SpreadsheetCompareMode.Values, false, 0));
        }

        [Fact]
        public void AlignmentFindsInsertedRowAndColumn()
        {
            var left = new[,]
            {
                { V("Item"), V("January"), V("March") },
                { V("Sales"), V(1.0), V(3.0) },
                { V("Costs"), V(10.0), V(30.0) }
            };
            // The right grid inserts an April column at index 3 and a Taxes row at index 2. It
            // also adds a trailing row of nulls, which is not reported.
            var right = new[,]
            {
                { V("Item"), V("January"), V("March"), V("April") },
                { V("Sales"), V(1.0), V(3.0), V(4.0) },
                { V("Taxes"), V(5.0), V(5.0), V(5.0) },
                { V("Costs"), V(10.0), V(30.0), V(40.0) },
                { null, null, null, null }
            };

            var differences = SpreadsheetAlignmentEngine.Analyze(left, right)
                .Select(d => (d.Axis, d.InsertSide, d.InsertBeforeIndex, d.SourceStartIndex, d.Count));

            // Columns are listed before rows. Each insertion is one line placed before index 3 or
            // 2 of the left grid.
            Assert.Equal(new[]
            {
                (SpreadsheetAlignmentAxis.Columns, SpreadsheetAlignmentInsertSide.Left, 3, 3, 1),
                (SpreadsheetAlignmentAxis.Rows, SpreadsheetAlignmentInsertSide.Left, 2, 2, 1)
            }, differences);
            Assert.Empty(SpreadsheetAlignmentEngine.Analyze(right, right));
        }

        [Fact]
        public void HighlighterMarksChangedTokens()
        {
            // Only the operators differ, each a one-character span at indexes 3 and 6 on both
            // sides.
            TextDifferenceResult result = TextDifferenceHighlighter.Compare("=A1+B1+C1", "=A1-B1*C1");

            Assert.Equal(new[] { (3, 1), (6, 1) }, result.Left.Select(s => (s.Start, s.Length)));
            Assert.Equal(new[] { (3, 1), (6, 1) }, result.Right.Select(s => (s.Start, s.Length)));
            // Comparing null with "" yields no spans.
            Assert.Empty(TextDifferenceHighlighter.Compare(null, "").Left);
        }

        [Fact]
        public void HighlighterFallsBackToOneSpanForLargeInput()
        {
            // Each side has 600 tokens that all differ. The highlight collapses to one span from
            // index 1 of length 1201: one bracket, 600 letters, 599 spaces and one bracket.
            string left = "=<" + string.Join(" ", Enumerable.Repeat("a", 600)) + ">";
            string right = "=[" + string.Join(" ", Enumerable.Repeat("b", 600)) + "]";

            TextDifferenceResult result = TextDifferenceHighlighter.Compare(left, right);

            Assert.Equal((1, 1201), (result.Left.Single().Start, result.Left.Single().Length));
            Assert.Equal((1, 1201), (result.Right.Single().Start, result.Right.Single().Length));
        }
    }
}
