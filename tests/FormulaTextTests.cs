/*
 * Exercises the formula text layer. The parser builds a tree with character spans and coded
 * diagnostics, and the dependency scanner turns references into sheet-and-range bounds with their
 * spans. The block rewriter shifts references that fall inside a moved block, and the display map
 * links the stored formula to a localized spelling. The scope expander inlines LET and LAMBDA, and
 * the tree utility flattens operator chains. Top takes the first child of the parse root, the
 * formula's outermost expression, which most tests feed into the expander or utilities.
 */
using System;
using System.Linq;
using FormulaTracer.Core;
using Xunit;

namespace FormulaTracer.Tests
{
    public class FormulaTextTests
    {
        /// <summary>
        /// Three sheets make it possible to test a 3D range that runs across the whole workbook.
        /// </summary>
        private static readonly string[] Order = { "Sheet1", "Sheet2", "Sheet3" };

        private static FormulaNode Top(string formula)
        {
            return new FormulaParser().Parse(formula).Root.Children[0];
        }

        [Fact]
        public void ParseBuildsTreeWithSpans()
        {
            // The "*" node starts at index 1, after "=", and spans the 14 remaining characters.
            // SUM covers the 12 characters "SUM(A1:B2,3)", and its range argument starts at index
            // 5.
            FormulaParseResult result = new FormulaParser().Parse("=SUM(A1:B2,3)*2");

            Assert.True(result.IsComplete);
            FormulaNode product = result.Root.Children.Single();
            Assert.Equal((FormulaNodeKind.BinaryOperator, "*", 1, 14), (product.Kind, product.Label, product.Start, product.Length));
            FormulaNode sum = product.Children[0];
            Assert.Equal((FormulaNodeKind.Function, "SUM", 1, 12), (sum.Kind, sum.Label, sum.Start, sum.Length));
            Assert.Equal((FormulaNodeKind.Reference, "A1:B2", 5), (sum.Children[0].Kind, sum.Children[0].Text, sum.Children[0].Start));
            Assert.Equal(FormulaNodeKind.Number, sum.Children[1].Kind);
        }

        /// <summary>
        /// The position is that of the first diagnostic. In "=1 2" and "=SUM(1 2)" it points at the
        /// stray "2" (index 3 and 7). In "=1+" and "=(1" it points at the end of the text, and in
        /// "=*1" it points at the leading "*".
        /// </summary>
        [Theory]
        [InlineData("=1 2", "FT-PARSE-001", 3)]
        [InlineData("=1+", "FT-PARSE-002", 3)]
        [InlineData("=*1", "FT-PARSE-003,FT-PARSE-001", 1)]
        [InlineData("=SUM(1 2)", "FT-PARSE-004,FT-PARSE-005,FT-PARSE-001", 7)]
        [InlineData("=(1", "FT-PARSE-005", 3)]
        public void ParseReportsDiagnostics(string formula, string codes, int position)
        {
            FormulaParseResult result = new FormulaParser().Parse(formula);

            Assert.False(result.IsComplete);
            Assert.Equal(codes, string.Join(",", result.Diagnostics.Select(d => d.Code)));
            Assert.Equal(position, result.Diagnostics[0].Position);
        }

        [Fact]
        public void ParseGroupsPowerLeftToRightAndKeepsErrorsAndWholeLinesWhole()
        {
            // Power is expected to group left to right, so 2^3^2 becomes (2^3)^2 and the right
            // operand is the bare number 2.
            FormulaNode power = Top("=2^3^2");
            Assert.Equal("2^3", power.Children[0].Text);
            Assert.Equal(FormulaNodeKind.Number, power.Children[1].Kind);

            // Error literals stay single Error nodes, so the "/" in #N/A and #DIV/0! is not read
            // as division.
            FormulaNode errors = Top("=IF(A1,#N/A,#DIV/0!)");
            Assert.Equal(new[] { (FormulaNodeKind.Error, "#N/A"), (FormulaNodeKind.Error, "#DIV/0!") },
                errors.Children.Skip(1).Select(child => (child.Kind, child.Text)));

            // Whole columns A:C and whole rows 1:3 parse as references, not as numbers joined by a
            // colon.
            FormulaNode sum = Top("=SUM(A:C,1:3)");
            Assert.All(sum.Children, child => Assert.Equal(FormulaNodeKind.Reference, child.Kind));

            // A LAMBDA followed directly by an argument list is an invocation whose first child is
            // the LAMBDA call itself.
            FormulaNode call = Top("=LAMBDA(a,a+1)(2)");
            Assert.Equal(FormulaNodeKind.FunctionInvocation, call.Kind);
            Assert.Equal("LAMBDA", call.Children[0].Label);
        }

        [Fact]
        public void ResolveReferencesGivesRangesAndSpans()
        {
            var reference = new FormulaDependencyScanner()
                .ResolveReferences("=SUM(Sheet2!A1:B3)*2", "Sheet1", "Book.xlsx", Order).Single();

            Assert.Equal(("Sheet2", 1, 1, 3, 2), (reference.WorksheetName, reference.FirstRow, reference.FirstColumn, reference.LastRow, reference.LastColumn));
            // The span (5, 12) covers the sheet prefix as well as A1:B3.
            Assert.Equal((5, 12), (reference.Span.Start, reference.Span.Length));
        }

        [Fact]
        public void ResolveReferencesExpandsSheetSpansAndSkipsOtherWorkbooks()
        {
            var scanner = new FormulaDependencyScanner();

            // A sheet span written in reverse, Sheet3:Sheet1, expands to all three sheets in
            // workbook order. A span whose end sheet is not in the order yields nothing.
            var span = scanner.ResolveReferences("=SUM(Sheet3:Sheet1!B2)", "Sheet1", "Book.xlsx", Order);
            Assert.Equal(Order, span.Select(r => r.WorksheetName));
            Assert.Empty(scanner.ResolveReferences("=SUM(Sheet1:Sheet9!B2)", "Sheet1", "Book.xlsx", Order));

            // The reference into Other.xlsx is dropped. The explicit [Book.xlsx] prefix names the
            // current workbook, so that reference is kept.
            var books = scanner.ResolveReferences("=[Other.xlsx]Sheet1!A1+[Book.xlsx]Sheet2!C3", "Sheet1", "Book.xlsx", Order);
            Assert.Equal("Sheet2", books.Single().WorksheetName);
        }

        [Fact]
        public void ResolveReferencesNormalizesAddresses()
        {
            // A:A runs from row 1 to row 1048576, and 2:3 runs across columns 1 to 16384. B5:A1 is
            // reordered to rows 1-5 and columns 1-2. XFE1, one column past 16384, yields no entry.
            // The doubled quotes in 'My ''S''' collapse to single quotes.
            var references = new FormulaDependencyScanner()
                .ResolveReferences("=A:A+2:3+B5:A1+XFE1+'My ''S'''!A1", "Sheet1", null, Order)
                .Select(r => (r.WorksheetName, r.FirstRow, r.FirstColumn, r.LastRow, r.LastColumn));

            Assert.Equal(new[]
            {
                ("Sheet1", 1, 1, 1048576, 1),
                ("Sheet1", 2, 1, 3, 16384),
                ("Sheet1", 1, 1, 5, 2),
                ("My 'S'", 1, 1, 1, 1)
            }, references);
        }

        [Fact]
        public void DependentsSpansAndTargetsFollowSourceAreas()
        {
            var scanner = new FormulaDependencyScanner();
            var sources = new[] { new DependencyArea("Sheet1", 1, 1, 2, 2) };
            // Only cells 1 and 2 are expected as dependents. Cell 0 reads B2 but is itself inside
            // the source area, and cell 3's B2 is on Sheet2. Cell 4 has no leading "=".
            var cells = new[]
            {
                new FormulaCellRecord("Sheet1", 1, 1, "=B2"),
                new FormulaCellRecord("Sheet1", 5, 1, "=A1+C9+a1"),
                new FormulaCellRecord("Sheet2", 5, 1, "=Sheet1!B2"),
                new FormulaCellRecord("Sheet2", 6, 1, "=B2"),
                new FormulaCellRecord("Sheet1", 7, 1, "A1")
            };

            var dependents = scanner.FindDependents(cells, sources, "Book.xlsx", Order);
            Assert.Equal(new[] { cells[1], cells[2] }, dependents);

            var spans = scanner.FindReferenceSpans("=A1+C9+a1+A1", "Sheet1", sources, "Book.xlsx", Order);
            // Both "A1" occurrences and the lowercase "a1" match, at indexes 1, 7 and 10. C9 lies
            // outside the source area.
            Assert.Equal(new[] { (1, 2), (7, 2), (10, 2) }, spans.Select(s => (s.Start, s.Length)));

            // The sheet name matches regardless of case, and B1:C5 overlaps the source at B1 and
            // B2. C1 misses it, and unparsable text gives false.
            Assert.True(scanner.TargetIntersects(sources, "sheet1", "B1:C5"));
            Assert.False(scanner.TargetIntersects(sources, "Sheet1", "C1"));
            Assert.False(scanner.TargetIntersects(sources, "Sheet1", "not an address"));
        }

        [Fact]
        public void RewriterMovesReferencesInsideTheBlock()
        {
            // Judging by the results, the block is rows 1-3 by columns 1-3 and moves by 3 rows and
            // 1 column. Sheet1 references inside the block shift, including the absolute $B$2 and
            // the one qualified with [Book.xlsx]. The Sheet2 reference and the out-of-block D9
            // stay as they are.
            string rewritten = FormulaBlockReferenceRewriter.RewritePreservingInternalReferences(
                "=A1+$B$2*Sheet1!C3+Sheet2!A1+D9+[Book.xlsx]Sheet1!A1", "Book.xlsx", "Sheet1", 1, 1, 3, 3, 3, 1);

            Assert.Equal("=B4+$C$5*Sheet1!D6+Sheet2!A1+D9+[Book.xlsx]Sheet1!B4", rewritten);
            // Text without a leading "=" comes back unchanged.
            Assert.Equal("A1", FormulaBlockReferenceRewriter.RewritePreservingInternalReferences("A1", "Book.xlsx", "Sheet1", 1, 1, 3, 3, 3, 0));
        }

        /// <summary>
        /// A1:D1 reaches column 4, outside the block. A row offset of -1 would push A1 above row 1,
        /// and "=A1+" does not parse.
        /// </summary>
        [Theory]
        [InlineData("=SUM(A1:D1)", 3, 0)]
        [InlineData("=A1", -1, 0)]
        [InlineData("=A1+", 3, 0)]
        public void RewriterRefusesUnsafeFormulas(string formula, int rowOffset, int columnOffset)
        {
            Assert.Throws<InvalidOperationException>(() => FormulaBlockReferenceRewriter.RewritePreservingInternalReferences(
                formula, "Book.xlsx", "Sheet1", 1, 1, 3, 3, rowOffset, columnOffset));
        }

        [Fact]
        public void DisplayMapTranslatesIntoCommaDecimalSpelling()
        {
            // The local spelling uses ";" between arguments and "," as the decimal mark, so
            // positions shift. "1.5" at index 8 of the stored text maps to "1,5" at index 10,
            // because SUMME is two characters longer.
            var cell = new FormulaCellRecord("Sheet1", 1, 1, "=SUM(A1,1.5)+IF(B1>0.5,1,0)", "=SUMME(A1;1,5)+WENN(B1>0,5;1;0)", ",");
            FormulaDisplayMap map = cell.Presentation;

            Assert.True(map.IsAligned);
            Assert.True(map.TryMapSpan(8, 3, out int start, out int length));
            Assert.Equal((10, 3), (start, length));
            Assert.Equal("SUMME", map.DisplayElement("SUM", 1, 3));
            Assert.Equal("WENN(x;2,5)", map.TranslateExpression("IF(x,2.5)"));
            // The span (5, 2) is A1 and maps to index 7. The span (6, 3) starts inside A1 and
            // yields no highlight.
            var highlights = map.MapHighlights(new[] { new FormulaReferenceSpan(5, 2), new FormulaReferenceSpan(6, 3) });
            Assert.Equal((7, 2), (highlights.Single().Start, highlights.Single().Length));
        }

        [Fact]
        public void DisplayMapDoesNotMapUnalignedFormulas()
        {
            // The two texts have different argument counts, so the map is not aligned and refuses
            // to translate positions.
            var map = new FormulaDisplayMap("=SUM(A1,B1)", "=SUMME(A1)");

            Assert.False(map.IsAligned);
            Assert.False(map.TryMapSpan(5, 2, out _, out _));
        }

        [Fact]
        public void ScopeExpanderDescribesLet()
        {
            var expander = new FormulaScopeExpander(null);

            // Bindings are substituted in parentheses, so y's expression x*2 becomes (1+2)*2, and
            // the body y+x becomes ((1+2)*2)+(1+2).
            Assert.True(expander.TryDescribe(Top("=LET(x,1+2,y,x*2,y+x)"), out FormulaScopeExpansion let));
            Assert.Equal((FormulaScopeKind.Let, "y+x", "((1+2)*2)+(1+2)"), (let.Kind, let.Body, let.ExpandedBody));
            Assert.Equal(new[] { ("x", "1+2"), ("y", "(1+2)*2") }, let.Bindings.Select(b => (b.Name, b.ExpandedExpression)));
            // A bare name resolves against the described scope and returns the binding's expanded
            // text.
            Assert.True(expander.TryGetBinding(Top("=y"), let, out string y));
            Assert.Equal("(1+2)*2", y);
        }

        [Fact]
        public void ScopeExpanderExpandsInlineAndStoredLambdas()
        {
            // The lookup resolves only ADD, to a stored LAMBDA that subtracts its second parameter
            // from its first.
            var expander = new FormulaScopeExpander(name => name == "ADD" ? "LAMBDA(p,q,p-q)" : null);

            Assert.True(expander.TryDescribe(Top("=LAMBDA(a,b,a+b)(1,2)"), out FormulaScopeExpansion inline));
            Assert.Equal((FormulaScopeKind.LambdaCall, "(1)+(2)"), (inline.Kind, inline.ExpandedBody));
            // The _xlfn. prefix is dropped when the stored name is looked up. Arguments are
            // wrapped in parentheses before substitution, giving (5)-(3).
            Assert.True(expander.TryDescribe(Top("=_xlfn.ADD(5,3)"), out FormulaScopeExpansion stored));
            Assert.Equal((FormulaScopeKind.LambdaCall, "ADD", "(5)-(3)"), (stored.Kind, stored.Name, stored.ExpandedBody));
            // ADD takes two parameters, so a one-argument call is not described.
            Assert.False(expander.TryDescribe(Top("=ADD(1)"), out _));
            Assert.True(expander.TryExpandExpression(Top("=ADD(2,1)*2"), out string expanded));
            Assert.Equal("((2)-(1))*2", expanded);
            // f keeps the y=1 bound where it was defined, so the inner rebinding of y to 2 does
            // not change the result of f(3).
            Assert.True(expander.TryExpandExpression(Top("=LET(y,1,f,LAMBDA(x,x+y),LET(y,2,f(3)))"), out string bound));
            Assert.Equal("((((3)+(1))))", bound);
        }

        [Fact]
        public void ScopeExpanderGivesUpPastDepthAndLengthCaps()
        {
            var expander = new FormulaScopeExpander(null);
            string deep = "1";
            // Builds 70 nested LETs, each binding the previous expression, to exceed the nesting
            // cap.
            for (int i = 0; i < 70; i++) deep = "LET(x" + i + "," + deep + ",x" + i + ")";
            string text = "\"" + new string('a', 1000) + "\"";
            // b joins nine copies of a 1002-character text, so the expansion grows past the length
            // cap.
            string wide = "=LET(a," + text + ",b,a&a&a&a&a&a&a&a&a,b)";

            Assert.False(expander.TryDescribe(Top("=" + deep), out _));
            Assert.False(expander.TryDescribe(Top(wide), out _));
            Assert.False(expander.TryExpandExpression(Top(wide), out string fallback));
            // When expansion fails, the fallback output is the original expression without its
            // leading "=".
            Assert.Equal(wide.Substring(1), fallback);
        }

        [Fact]
        public void FlattensAssociativeChains()
        {
            var operands = FormulaTreeUtilities.FlattenAssociativeOperands(Top("=A1+B1+C1*D1"));

            // The + chain splits into three operands, while C1*D1 stays whole as one operand.
            Assert.Equal(new[] { "A1", "B1", "C1*D1" }, operands.Select(node => node.Text));
            // A division chain is not flattened and comes back as a single node.
            Assert.Single(FormulaTreeUtilities.FlattenAssociativeOperands(Top("=A1/B1/C1")));
        }
    }
}
