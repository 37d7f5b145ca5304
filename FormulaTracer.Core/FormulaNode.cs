/*
 * Read-only syntax-tree node built by FormulaParser. It holds the node's kind, the exact source
 * slice, and that slice's offset and length within the whole formula string, leading '=' included.
 */
using System;
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    public sealed class FormulaNode
    {
        private readonly IReadOnlyList<FormulaNode> _children;

        internal FormulaNode(FormulaNodeKind kind, string text, int start, int length,
            string label, IReadOnlyList<FormulaNode> children = null)
        {
            Kind = kind;
            Text = text ?? string.Empty;
            Start = start;
            Length = length;
            // Label falls back to Text; the parser sets it to an operator, a function name or a
            // fixed caption such as "( )".
            Label = label ?? Text;
            // Children is never null, so tree walks need no null check.
            _children = children ?? Array.Empty<FormulaNode>();
        }

        public FormulaNodeKind Kind { get; }
        public string Text { get; }
        public int Start { get; }
        public int Length { get; }
        public string Label { get; }
        public IReadOnlyList<FormulaNode> Children { get { return _children; } }
        /// <summary>
        /// Exclusive end offset, used by the parser to join adjacent spans.
        /// </summary>
        public int End { get { return Start + Length; } }

        public override string ToString()
        {
            return Kind + ": " + Text;
        }
    }
}
