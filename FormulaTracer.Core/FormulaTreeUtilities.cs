/*
 * Helps display chains of +, -, * and & as flat lists of operands instead of nested binary nodes.
 */
using System;
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    /// <summary>Preserves operations that Excel evaluates associatively.</summary>
    public static class FormulaTreeUtilities
    {
        /// <summary>Returns whether a binary operator chain is associative as displayed.</summary>
        public static bool IsAssociativeDisplayOperator(string operation)
        {
            return string.Equals(operation, "+", StringComparison.Ordinal) ||
                string.Equals(operation, "-", StringComparison.Ordinal) ||
                string.Equals(operation, "*", StringComparison.Ordinal) ||
                string.Equals(operation, "&", StringComparison.Ordinal);
        }

        /// <summary>Flattens a binary chain for displaying additions and multiplications.</summary>
        public static IReadOnlyList<FormulaNode> FlattenAssociativeOperands(FormulaNode node)
        {
            if (node == null) throw new ArgumentNullException("node");
            List<FormulaNode> operands = new List<FormulaNode>();
            // Unary operators, other node kinds and other binary operators come back as a single
            // operand.
            if (node.Kind != FormulaNodeKind.BinaryOperator || !IsAssociativeDisplayOperator(node.Label))
            {
                operands.Add(node);
                return operands;
            }
            // Only nodes joined by the same operator as the root are opened; a different operator,
            // or an explicitly parenthesized group, stays one operand.
            Stack<FormulaNode> stack = new Stack<FormulaNode>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                FormulaNode current = stack.Pop();
                if (current.Kind == FormulaNodeKind.BinaryOperator &&
                    string.Equals(current.Label, node.Label, StringComparison.Ordinal))
                {
                    // Children are pushed in reverse so they pop left to right: (1+2)+3 yields 1,
                    // 2, 3, while a-b+c yields the a-b node and c.
                    for (int i = current.Children.Count - 1; i >= 0; i--) stack.Push(current.Children[i]);
                }
                else operands.Add(current);
            }
            return operands;
        }
    }
}
