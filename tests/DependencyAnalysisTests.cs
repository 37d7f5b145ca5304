/*
 * Checks circular-route search, inflow and outflow analysis around a focus area, per-cell formula
 * map categories, and model-check findings. Provider builds the dependency callback the route
 * finder consumes by trying every listed cell as a target of the cell being expanded. Describe and
 * Findings flatten results into strings, so expected outcomes read as literal lists. Order is the
 * workbook sheet order shared by step creation and flow analysis, and ModelCells is one fixed grid
 * that every model-check case runs against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FormulaTracer.Core;
using Xunit;

namespace FormulaTracer.Tests
{
    public class DependencyAnalysisTests
    {
        private static readonly string[] Order = { "Sheet1", "Sheet2" };

        /// <summary>
        /// For a source cell, keeps one step per listed target whose address TryCreateFromFormula
        /// finds in the source's formula. Steps come back in the order the cells were passed, and
        /// targets the formula does not reference are dropped.
        /// </summary>
        private static Func<FormulaCellRecord, IReadOnlyList<CircularDependencyStep>> Provider(params FormulaCellRecord[] cells)
        {
            return source => cells
                .Select(target => CircularDependencyStep.TryCreateFromFormula(source, target, "Book.xlsx", Order, out CircularDependencyStep step) ? step : null)
                .Where(step => step != null).ToArray();
        }

        /// <summary>
        /// Renders a relation as "Direction row,col:row,col -&gt; row,col:row,col", giving source
        /// bounds first and formula-cell bounds second.
        /// </summary>
        private static string Describe(FormulaFlowRelation relation)
        {
            FormulaFlowRange s = relation.Source, f = relation.FormulaRange;
            return relation.Direction + " " + s.FirstRow + "," + s.FirstColumn + ":" + s.LastRow + "," + s.LastColumn +
                " -> " + f.FirstRow + "," + f.FirstColumn + ":" + f.LastRow + "," + f.LastColumn;
        }

        [Fact]
        public void FindReturnsTheCircularRoute()
        {
            // The loop is A1 -> B1 -> Sheet2!A1 -> A1, with the last link closing through the
            // range Sheet1!A1:A3. C1 is a dead end reachable from B1.
            var a1 = new FormulaCellRecord("Sheet1", 1, 1, "=B1*2");
            var b1 = new FormulaCellRecord("Sheet1", 1, 2, "=C1+Sheet2!A1");
            var c1 = new FormulaCellRecord("Sheet1", 1, 3, "=5");
            var other = new FormulaCellRecord("Sheet2", 1, 1, "=SUM(Sheet1!A1:A3)");

            CircularDependencyRoute route = new CircularDependencyPathFinder().Find(a1, Provider(a1, b1, c1, other), 10);

            // Span starts point at the reference inside each source formula: "B1" sits at index 1
            // of "=B1*2", "Sheet2!A1" at index 4 of "=C1+Sheet2!A1", and "Sheet1!A1:A3" at index 5
            // of "=SUM(Sheet1!A1:A3)".
            Assert.Equal(new[] { (a1, b1, 1), (b1, other, 4), (other, a1, 5) }, route.Steps.Select(s => (s.Source, s.Target, s.ReferenceSpan.Start)));
            // The count of 4 includes the dead-end C1 as well as the three cells on the loop.
            Assert.Equal(4, route.ExaminedCells);
        }

        [Fact]
        public void FindStopsAtLimitOnCancelAndWithoutLoop()
        {
            // A1 through A5 each point one row down, and A5 points at A6, which is not in the
            // list, so the chain ends without a loop.
            var cells = Enumerable.Range(1, 5).Select(row => new FormulaCellRecord("Sheet1", row, 1, "=A" + (row + 1))).ToArray();
            var finder = new CircularDependencyPathFinder();

            // The limit of 3 is hit before the chain ends, and the exception reports that limit
            // back.
            Assert.Equal(3, Assert.Throws<CircularSearchLimitException>(() => finder.Find(cells[0], Provider(cells), 3)).MaximumExaminedCells);
            // A cancellation callback that returns true stops the search with
            // OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => finder.Find(cells[0], Provider(cells), 10, () => true));
            CircularDependencyRoute route = finder.Find(cells[0], Provider(cells), 10);
            // When no loop exists, the route has no steps but still reports all five cells as
            // examined.
            Assert.Empty(route.Steps);
            Assert.Equal(5, route.ExaminedCells);
        }

        [Fact]
        public void FindUsesFallbackDependencies()
        {
            // INDIRECT takes its address as text, so Provider finds no step from A1 to B1 in the
            // formula.
            var a1 = new FormulaCellRecord("Sheet1", 1, 1, "=INDIRECT(\"B1\")");
            var b1 = new FormulaCellRecord("Sheet1", 1, 2, "=A1");
            // The fallback supplies the missing A1 -> B1 step with an empty span and returns null
            // for every other cell.
            var fallback = new Func<FormulaCellRecord, IReadOnlyList<CircularDependencyStep>>(cell =>
                cell == a1 ? new[] { new CircularDependencyStep(a1, b1, new FormulaReferenceSpan(0, 0)) } : null);

            CircularDependencyRoute route = new CircularDependencyPathFinder().Find(a1, Provider(a1, b1), 10, null, null, fallback);

            // The route closes through the fallback step A1 -> B1 and then the formula step B1 ->
            // A1.
            Assert.Equal(new[] { b1, a1 }, route.Steps.Select(s => s.Target));
        }

        [Fact]
        public void AnalyzeFindsMergedInflowAndOutflow()
        {
            // The focus is A1:B1. A1 and B1 read E1 and F1, which merge into one inflow. C1 and D1
            // read A1 and B1, and C2 and D2 both read $A$1; these form two merged outflows. B1's
            // own read of A1 stays inside the focus, and Z99 lies outside the 50x50 scope. C3
            // touches neither, and D4 has no leading "=". C2's OFFSET is the single dynamic
            // reference.
            var cells = new[]
            {
                new FormulaCellRecord("Sheet1", 1, 1, "=E1"),
                new FormulaCellRecord("Sheet1", 1, 2, "=F1+A1+Z99"),
                new FormulaCellRecord("Sheet1", 1, 3, "=A1"),
                new FormulaCellRecord("Sheet1", 1, 4, "=B1"),
                new FormulaCellRecord("Sheet1", 2, 3, "=$A$1+OFFSET(E1,0,0)"),
                new FormulaCellRecord("Sheet1", 2, 4, "=$A$1"),
                new FormulaCellRecord("Sheet1", 3, 3, "=E5"),
                new FormulaCellRecord("Sheet1", 4, 4, "A1")
            };
            var focus = new[] { new DependencyArea("Sheet1", 1, 1, 1, 2) };
            var scope = new[] { new DependencyArea("Sheet1", 1, 1, 50, 50) };

            FormulaFlowAnalysisResult result = new FormulaFlowAnalyzer().Analyze(cells, focus, scope, "Book.xlsx", Order);

            // The relations are sorted as text, so the assertion does not depend on the order the
            // analyzer emits them.
            Assert.Equal(new[] { "Inflow 1,5:1,6 -> 1,1:1,2", "Outflow 1,1:1,1 -> 2,3:2,4", "Outflow 1,1:1,2 -> 1,3:1,4" },
                result.Relations.Select(Describe).OrderBy(text => text));
            // Outflow sources are A1 and B1, and the outflow formula cells are C1, D1, C2 and D2.
            Assert.Equal(2, result.UniqueSourceCellCount(FormulaFlowDirection.Outflow));
            Assert.Equal(4, result.UniqueFormulaCellCount(FormulaFlowDirection.Outflow));
            Assert.Equal(1, result.DynamicReferenceFormulaCount);
        }

        [Fact]
        public void AnalyzeRejectsEmptyFocusOrScope()
        {
            var area = new[] { new DependencyArea("Sheet1", 1, 1, 1, 1) };
            var analyzer = new FormulaFlowAnalyzer();

            // A null focus is reported before the null cell list. A valid focus with an empty
            // scope array reports scopeAreas.
            Assert.Equal("focusAreas", Assert.Throws<ArgumentException>(() => analyzer.Analyze(null, null, area, null, Order)).ParamName);
            Assert.Equal("scopeAreas", Assert.Throws<ArgumentException>(() => analyzer.Analyze(null, area, new DependencyArea[0], null, Order)).ParamName);
        }

        [Fact]
        public void ClassifyAssignsEveryMapCategory()
        {
            // The four cells at B2:C3 share the R1C1 text "=RC[-1]", so the top-left one is unique
            // and the others are copies across, down, or both. The text literal "[a]!" in row 7
            // must not count as a reference. The final boolean argument on row 8 turns a number
            // into DataValidation.
            var cells = new[]
            {
                new FormulaMapCell(2, 2, "=A2", "=RC[-1]"),
                new FormulaMapCell(2, 3, "=B2", "=RC[-1]"),
                new FormulaMapCell(3, 2, "=A3", "=RC[-1]"),
                new FormulaMapCell(3, 3, "=B3", "=RC[-1]"),
                new FormulaMapCell(5, 1, "=[Book2.xlsx]Sheet1!A1", "=[Book2.xlsx]Sheet1!R1C1"),
                new FormulaMapCell(6, 1, "=Sheet2!A1", "=Sheet2!R1C1"),
                new FormulaMapCell(7, 1, "=1+2&\"[a]!\"", "=1+2&\"[a]!\""),
                new FormulaMapCell(8, 1, null, null, FormulaMapContentKind.Number, true),
                new FormulaMapCell(9, 1, null, null, FormulaMapContentKind.Text),
                new FormulaMapCell(10, 1, null, null, FormulaMapContentKind.Number),
                new FormulaMapCell(11, 1, null, null, FormulaMapContentKind.Empty)
            };
            var progress = new List<(int, int)>();

            var categories = new FormulaMapClassifier().Classify(cells, (done, total) => progress.Add((done, total)), null);

            Assert.Equal(new[]
            {
                FormulaMapCategory.UniqueFormula, FormulaMapCategory.CopiedAcross, FormulaMapCategory.CopiedDown,
                FormulaMapCategory.CopiedAcrossAndDown, FormulaMapCategory.ExternalWorkbookReference,
                FormulaMapCategory.OtherWorksheetReference, FormulaMapCategory.FormulaWithoutReferences,
                FormulaMapCategory.DataValidation, FormulaMapCategory.Text, FormulaMapCategory.Number, FormulaMapCategory.Empty
            }, categories.Select(c => c.Category));
            // For 11 cells, progress is reported only at the start (0, 11) and at the end (11,
            // 11).
            Assert.Equal(new[] { (0, 11), (11, 11) }, progress);
            Assert.Throws<OperationCanceledException>(() => new FormulaMapClassifier().Classify(cells, null, () => true));
        }

        /// <summary>
        /// The grid supplies one trigger per finding kind in rows 1 to 17. Rows 13, 15 and 17 each
        /// hold a three-cell run whose outer cells share "=R[-1]C": the middle cell is a formula
        /// differing in R1C1 text, a constant 42, or a blank. The broken reference in row 30 never
        /// appears in any expected list.
        /// </summary>
        private static readonly ModelCheckCell[] ModelCells =
        {
            new ModelCheckCell(1, 1, ModelCheckContentKind.Formula, "=A9/0", "=R9C1/0", errorText: "#DIV/0!"),
            new ModelCheckCell(3, 1, ModelCheckContentKind.Formula, "=#REF!+1"),
            new ModelCheckCell(5, 1, ModelCheckContentKind.Formula, "=[Book2.xlsx]Sheet1!A1"),
            new ModelCheckCell(7, 1, ModelCheckContentKind.Formula, "=5*3"),
            new ModelCheckCell(9, 1, ModelCheckContentKind.Formula, "=ROUND(A1*7,2)/100+A2*1000-1+A3*7"),
            new ModelCheckCell(11, 1, ModelCheckContentKind.Formula, "=TODAY()+NOW()"),
            new ModelCheckCell(13, 1, ModelCheckContentKind.Formula, "=A1", "=R[-1]C"),
            new ModelCheckCell(13, 2, ModelCheckContentKind.Formula, "=A2", "=R[-2]C"),
            new ModelCheckCell(13, 3, ModelCheckContentKind.Formula, "=C12", "=R[-1]C"),
            new ModelCheckCell(15, 1, ModelCheckContentKind.Formula, "=A14", "=R[-1]C"),
            new ModelCheckCell(15, 2, ModelCheckContentKind.Constant, displayValue: "42"),
            new ModelCheckCell(15, 3, ModelCheckContentKind.Formula, "=C14", "=R[-1]C"),
            new ModelCheckCell(17, 1, ModelCheckContentKind.Formula, "=A16", "=R[-1]C"),
            new ModelCheckCell(17, 2, ModelCheckContentKind.Empty),
            new ModelCheckCell(17, 3, ModelCheckContentKind.Formula, "=C16", "=R[-1]C"),
            new ModelCheckCell(30, 1, ModelCheckContentKind.Formula, "=#REF!")
        };

        private static string[] Findings(ModelCheckChecks checks, bool exclusions = true)
        {
            // Formats each finding as "Kind row,column reason". The last argument switches the
            // exclusions on or off.
            return new ModelCheckEngine().Analyze(ModelCells, 1, 20, checks, true, exclusions)
                .Select(f => f.Kind + " " + f.Cell.Row + "," + f.Cell.Column + " " + f.Reason).ToArray();
        }

        [Fact]
        public void AnalyzeReportsEachFindingKind()
        {
            // The volatile reason lists NOW before TODAY even though TODAY comes first in the
            // formula. With exclusions on, row 9 reports only the 7.
            Assert.Equal(new[]
            {
                "ExcelError 1,1 #DIV/0!",
                "BrokenReference 3,1 #REF!",
                "ExternalWorkbookReference 5,1 ",
                "ConstantFormula 7,1 ",
                "HardcodedConstantInFormula 9,1 7",
                "VolatileFunction 11,1 NOW, TODAY",
                "InconsistentFormula 13,2 ",
                "HardcodeInterruption 15,2 42",
                "BlankInterruption 17,2 "
            }, Findings(ModelCheckChecks.All));
            // The bracket in the table reference Table1[Col] must not be read as a workbook name,
            // so the formula yields no external-workbook finding.
            var tableThenSheet = new ModelCheckCell(1, 1, ModelCheckContentKind.Formula, "=SUM(Table1[Col])+Sheet2!A1");
            Assert.Empty(new ModelCheckEngine().Analyze(new[] { tableThenSheet }, 1, 1, ModelCheckChecks.ExternalWorkbookReferences));
        }

        [Fact]
        public void ChecksAndExclusionsTurnFindingsOff()
        {
            Assert.Empty(Findings(ModelCheckChecks.None));
            // Recommended keeps six kinds and leaves out external workbook references, hardcoded
            // constants in formulas, and volatile functions.
            Assert.Equal(new[] { "ExcelError", "BrokenReference", "ConstantFormula", "InconsistentFormula", "HardcodeInterruption", "BlankInterruption" },
                Findings(ModelCheckChecks.Recommended).Select(f => f.Split(' ')[0]));
            // With exclusions off, row 9 reports every literal in order: 7, 2, 100, 1000 and 1.
            // The second 7 appears only once.
            Assert.Contains("HardcodedConstantInFormula 9,1 7, 2, 100, 1000, 1", Findings(ModelCheckChecks.HardcodedConstantsInFormulas, false));
        }

        [Fact]
        public void AnalyzeSkipsBlanksThatRepeatAsSpacers()
        {
            var cells = new List<ModelCheckCell>();
            // Formulas in columns 1, 3, 5 and 7 alternate with blanks in columns 2, 4 and 6, so
            // the blanks repeat at a fixed stride.
            foreach (int column in new[] { 1, 3, 5, 7 }) cells.Add(new ModelCheckCell(1, column, ModelCheckContentKind.Formula, "=1", "=R2C"));
            foreach (int column in new[] { 2, 4, 6 }) cells.Add(new ModelCheckCell(1, column, ModelCheckContentKind.Empty));

            Assert.Empty(new ModelCheckEngine().Analyze(cells, 1, 1, ModelCheckChecks.BlankInterruptions));
            // Passing false as the fifth argument stops the spacer handling, and all three blanks
            // are reported.
            Assert.Equal(3, new ModelCheckEngine().Analyze(cells, 1, 1, ModelCheckChecks.BlankInterruptions, false).Count);
        }
    }
}
