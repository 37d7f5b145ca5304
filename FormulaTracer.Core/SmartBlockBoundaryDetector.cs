/*
 * Finds a regular pattern of occupied cells along lines of cells, each line given as a bool array.
 * Detect hands the lines in order to DetectLine and returns the pattern of the first line that has
 * one. SmartBlockPattern records that line's index, the step between targets, and the target
 * offsets measured from the occupied first cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FormulaTracer.Core
{
    public sealed class SmartBlockPattern
    {
        internal SmartBlockPattern(int supportLineIndex, int stride, IEnumerable<int> targetOffsets)
        {
            SupportLineIndex = supportLineIndex;
            Stride = stride;
            TargetOffsets = targetOffsets.ToArray();
        }
        public int SupportLineIndex { get; }
        public int Stride { get; }
        public IReadOnlyList<int> TargetOffsets { get; }
        /// <summary>
        /// Offset of the last target, or 0 when there are none.
        /// </summary>
        public int EndOffset { get { return TargetOffsets.Count == 0 ? 0 : TargetOffsets[TargetOffsets.Count - 1]; } }
        /// <summary>
        /// True only when the targets are exactly 1, 2, ..., n, so that each cell after the anchor
        /// is filled with no gap.
        /// </summary>
        public bool IsContiguousFromAnchor
        {
            get
            {
                return TargetOffsets.Count > 0 &&
                    TargetOffsets.Select((offset, index) => offset == index + 1).All(value => value);
            }
        }
    }

    /// <summary>
    /// Detects repeating occupied pitches within a connected support line.
    /// Returned offsets are relative to the first occupied cell.
    /// </summary>
    public static class SmartBlockBoundaryDetector
    {
        public static SmartBlockPattern Detect(
            IEnumerable<bool[]> supportLines, int maximumSpacerCells = 1)
        {
            if (supportLines == null) throw new ArgumentNullException("supportLines");
            if (maximumSpacerCells < 0) throw new ArgumentOutOfRangeException("maximumSpacerCells");
            int lineIndex = 0;
            foreach (bool[] line in supportLines)
            {
                SmartBlockPattern pattern = DetectLine(line, lineIndex, maximumSpacerCells);
                if (pattern != null) return pattern;
                // The index counts every line, including null or rejected ones, so it matches the
                // line's position in the input.
                lineIndex++;
            }
            return null;
        }

        private static SmartBlockPattern DetectLine(bool[] line, int lineIndex, int maximumSpacerCells)
        {
            // Cell 0 is the anchor and must be occupied, and there must be at least one cell after
            // it.
            if (line == null || line.Length < 2 || !line[0]) return null;
            int maximumPitch = maximumSpacerCells + 1, firstOffset = 0;
            // The first target must lie within maximumSpacerCells empty cells of the anchor.
            for (int offset = 1; offset <= maximumPitch && offset < line.Length; offset++)
                if (line[offset]) { firstOffset = offset; break; }
            if (firstOffset == 0) return null;

            List<int> offsets = new List<int> { firstOffset };
            int stride = 0;
            // The stride is read from the cells after the first target: 1 if the next cell is
            // filled, otherwise 2 if spacers are allowed and the cell after that is filled. With
            // one spacer, [T,F,T,F,T,F,F] gives first target 2, stride 2 and offsets 2 and 4.
            if (firstOffset + 1 < line.Length && line[firstOffset + 1]) stride = 1;
            else if (maximumSpacerCells > 0 && firstOffset + 2 < line.Length && line[firstOffset + 2]) stride = 2;
            // A lone target gives a one-element pattern with stride 1.
            if (stride == 0) return new SmartBlockPattern(lineIndex, 1, offsets);
            // Collects a target at each stride step until the first empty cell or the end of the
            // line.
            for (int offset = firstOffset + stride; offset < line.Length && line[offset]; offset += stride)
                offsets.Add(offset);
            return new SmartBlockPattern(lineIndex, stride, offsets);
        }
    }
}
