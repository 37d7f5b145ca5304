/*
 * Command-line example that parses a formula given as the first argument and prints its parse
 * tree, indented by depth, followed by any parse diagnostics. It then resolves the ranges the
 * formula reads against the worksheet named in the second argument. Each range is printed with its
 * row and column bounds and with the text it was read from.
 */
using System;
using FormulaTracer.Core;

namespace FormulaTracer.Example
{
    /// <summary>
    /// Parses a formula as the add-in does for a selected cell, then lists the ranges it reads.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly two arguments are required and the formula must not be blank; the sheet name
            // is not checked.
            if (args.Length != 2 || string.IsNullOrWhiteSpace(args[0]))
            {
                Console.WriteLine("Usage: dotnet run --project examples/FormulaTracer.Example -- \"=SUM(Sheet2!A1:B3)*2\" Sheet1");
                return 1;
            }
            string formula = args[0];
            FormulaParseResult parsed = new FormulaParser().Parse(formula);
            Print(parsed.Root, 0);
            foreach (ParseDiagnostic diagnostic in parsed.Diagnostics) Console.WriteLine(diagnostic);
            Console.WriteLine("Ranges read:");
            // No workbook name or sheet order is passed, so only the current sheet name from the
            // command line places unqualified references.
            foreach (FormulaDependencyReference reference in new FormulaDependencyScanner().ResolveReferences(formula, args[1], null, null))
            {
                // Span indexes into the original formula text, so Substring recovers the reference
                // as written; for "=SUM(Sheet2!A1:B3)*2" the span (5, 12) gives "Sheet2!A1:B3".
                Console.WriteLine("  " + reference.WorksheetName + ": rows " + reference.FirstRow + "-" + reference.LastRow +
                    ", columns " + reference.FirstColumn + "-" + reference.LastColumn +
                    ", from \"" + formula.Substring(reference.Span.Start, reference.Span.Length) + "\"");
            }
            return 0;
        }

        private static void Print(FormulaNode node, int depth)
        {
            // Each level indents by two spaces, and the node's position is printed as the
            // half-open range [Start, End).
            Console.WriteLine(new string(' ', depth * 2) + node.Kind + " " + node.Label + " [" + node.Start + ", " + node.End + ")");
            foreach (FormulaNode child in node.Children) Print(child, depth + 1);
        }
    }
}
