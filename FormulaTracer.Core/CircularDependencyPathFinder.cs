/*
 * Finds a chain of formula dependencies that leads from a selected formula cell back to itself.
 * CircularDependencyStep records one edge from a source cell to a target cell, together with the
 * formula span that creates the link. TryCreateFromFormula builds such an edge by resolving the
 * source formula through FormulaDependencyScanner. CircularDependencyPathFinder.Find walks the
 * edges returned by caller-supplied providers using an explicit stack rather than recursion, and
 * returns the closing route as a CircularDependencyRoute. A cancellation callback can stop the
 * search with OperationCanceledException, and a cell-count limit can stop it with
 * CircularSearchLimitException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FormulaTracer.Core
{
    public sealed class CircularDependencyStep
    {
        public CircularDependencyStep(
            FormulaCellRecord source, FormulaCellRecord target, FormulaReferenceSpan referenceSpan)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Target = target ?? throw new ArgumentNullException(nameof(target));
            ReferenceSpan = referenceSpan ?? throw new ArgumentNullException(nameof(referenceSpan));
        }

        public FormulaCellRecord Source { get; }
        public FormulaCellRecord Target { get; }
        public FormulaReferenceSpan ReferenceSpan { get; }

        /// <summary>
        /// Resolves every reference in the source formula and keeps the first one, in scanner
        /// order, whose rectangle contains the target cell; that reference's token span becomes the
        /// step's ReferenceSpan. Returns false with a null step when no reference reaches the
        /// target, including when the formula does not begin with '='.
        /// </summary>
        public static bool TryCreateFromFormula(
            FormulaCellRecord source,
            FormulaCellRecord target,
            string workbookName,
            IReadOnlyList<string> worksheetOrder,
            out CircularDependencyStep step)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (target == null) throw new ArgumentNullException(nameof(target));

            var scanner = new FormulaDependencyScanner();
            foreach (var reference in scanner.ResolveReferences(
                source.Formula, source.WorksheetName, workbookName, worksheetOrder))
            {
                // Sheet names match without regard to case and all bounds are inclusive, so a
                // target at C3 is caught by A1:C3.
                if (string.Equals(reference.WorksheetName, target.WorksheetName,
                        StringComparison.OrdinalIgnoreCase) &&
                    target.Row >= reference.FirstRow && target.Row <= reference.LastRow &&
                    target.Column >= reference.FirstColumn && target.Column <= reference.LastColumn)
                {
                    step = new CircularDependencyStep(source, target, reference.Span);
                    return true;
                }
            }

            step = null;
            return false;
        }
    }

    public sealed class CircularDependencyRoute
    {
        /// <summary>
        /// A null sequence becomes an empty route. An empty Steps list is what Find returns when no
        /// path back to the seed exists.
        /// </summary>
        public CircularDependencyRoute(IEnumerable<CircularDependencyStep> steps, int examinedCells)
        {
            Steps = (steps ?? Enumerable.Empty<CircularDependencyStep>()).ToArray();
            ExaminedCells = examinedCells;
        }

        public IReadOnlyList<CircularDependencyStep> Steps { get; }
        public int ExaminedCells { get; }
    }

    public sealed class CircularSearchLimitException : InvalidOperationException
    {
        public CircularSearchLimitException(int maximumExaminedCells)
            : base("Circular-reference search exceeded the safety limit of " +
                maximumExaminedCells + " formula cells.")
        {
            MaximumExaminedCells = maximumExaminedCells;
        }

        public int MaximumExaminedCells { get; }
    }

    /// <summary>
    /// Searches depth-first for a dependency path that returns to the
    /// selected formula, using dependencies supplied by the caller.
    /// </summary>
    public sealed class CircularDependencyPathFinder
    {
        /// <summary>
        /// maximumExaminedCells must be at least 1 and bounds how many distinct cells, seed
        /// included, may be expanded. progress receives the examined count and the limit, once
        /// after the seed and once after each new cell.
        /// </summary>
        public CircularDependencyRoute Find(
            FormulaCellRecord seed,
            Func<FormulaCellRecord, IReadOnlyList<CircularDependencyStep>> dependencyProvider,
            int maximumExaminedCells,
            Func<bool> cancellationRequested = null,
            Action<int, int> progress = null,
            Func<FormulaCellRecord, IReadOnlyList<CircularDependencyStep>> fallbackDependencyProvider = null)
        {
            if (seed == null) throw new ArgumentNullException(nameof(seed));
            if (dependencyProvider == null) throw new ArgumentNullException(nameof(dependencyProvider));
            if (maximumExaminedCells < 1) throw new ArgumentOutOfRangeException(nameof(maximumExaminedCells));

            string seedKey = CellKey(seed);
            // Value 1 marks a cell on the current path and 2 marks a finished cell. Only
            // ContainsKey is read, so either value stops a cell from being expanded twice, and
            // loops that do not pass through the seed cannot run forever.
            var visited = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase) { [seedKey] = 1 };
            var stack = new List<SearchFrame> { new SearchFrame(seed, dependencyProvider(seed), null) };
            int examined = 1;
            progress?.Invoke(examined, maximumExaminedCells);

            while (stack.Count > 0)
            {
                ThrowIfCancelled(cancellationRequested);
                var frame = stack[stack.Count - 1];
                if (frame.Position >= frame.Dependencies.Count)
                {
                    // Fallback dependencies are fetched only after a frame's primary list is used
                    // up without closing the loop, and at most once per frame. A null result
                    // counts as no dependencies, and targets already reached are skipped by the
                    // visited check.
                    if (!frame.FallbackLoaded && fallbackDependencyProvider != null)
                    {
                        frame.FallbackLoaded = true;
                        frame.Dependencies = fallbackDependencyProvider(frame.Cell) ??
                            Array.Empty<CircularDependencyStep>();
                        frame.Position = 0;
                        continue;
                    }

                    visited[CellKey(frame.Cell)] = 2;
                    stack.RemoveAt(stack.Count - 1);
                    continue;
                }

                var step = frame.Dependencies[frame.Position++];
                string targetKey = CellKey(step.Target);
                if (string.Equals(targetKey, seedKey, StringComparison.OrdinalIgnoreCase))
                {
                    var steps = new List<CircularDependencyStep>();
                    // Frame 0 is the seed and has no incoming step. Example: stack A, B (via
                    // A->B), C (via B->C) plus step C->A gives the route A->B, B->C, C->A.
                    for (int i = 1; i < stack.Count; i++)
                    {
                        steps.Add(stack[i].Incoming);
                    }
                    steps.Add(step);
                    return new CircularDependencyRoute(steps, examined);
                }

                if (visited.ContainsKey(targetKey)) continue;
                // A cell is counted once, when first expanded. With a limit of 3, the seed and two
                // further cells may be expanded; a fourth new cell throws instead of returning a
                // partial route.
                if (++examined > maximumExaminedCells)
                {
                    throw new CircularSearchLimitException(maximumExaminedCells);
                }

                // The provider runs before the cell is marked visited; a null result is treated as
                // no dependencies.
                var nextDependencies = dependencyProvider(step.Target) ?? Array.Empty<CircularDependencyStep>();
                visited[targetKey] = 1;
                stack.Add(new SearchFrame(step.Target, nextDependencies, step));
                progress?.Invoke(examined, maximumExaminedCells);
            }

            return new CircularDependencyRoute(Array.Empty<CircularDependencyStep>(), examined);
        }

        private static string CellKey(FormulaCellRecord cell)
        {
            // Sheet, row and column joined with newlines. Keys are compared without regard to
            // case, so sheet names that differ only in case name the same cell.
            return cell.WorksheetName + "\n" + cell.Row + "\n" + cell.Column;
        }

        private static void ThrowIfCancelled(Func<bool> cancellationRequested)
        {
            if (cancellationRequested != null && cancellationRequested())
            {
                throw new OperationCanceledException();
            }
        }

        private sealed class SearchFrame
        {
            public SearchFrame(
                FormulaCellRecord cell,
                IReadOnlyList<CircularDependencyStep> dependencies,
                CircularDependencyStep incoming)
            {
                Cell = cell;
                Dependencies = dependencies ?? Array.Empty<CircularDependencyStep>();
                Incoming = incoming;
            }

            public FormulaCellRecord Cell { get; }
            public IReadOnlyList<CircularDependencyStep> Dependencies { get; set; }
            public bool FallbackLoaded { get; set; }
            public CircularDependencyStep Incoming { get; }
            public int Position { get; set; }
        }
    }
}
