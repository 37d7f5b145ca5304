/*
 * Read-only records for one expanded scope: its kind, its name, its body node, the expanded body
 * text and the bindings it introduced. They also carry internal Scope and ActiveNames collections.
 * The constructor stores the collections it receives without copying them, so later changes made
 * through the originals show through these properties.
 */
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    public sealed class FormulaScopeBinding
    {
        /// <summary>
        /// Pairs a bound name with the node it was read from and the expression text it expanded
        /// to.
        /// </summary>
        internal FormulaScopeBinding(string name, FormulaNode source, string expandedExpression)
        {
            Name = name;
            Source = source;
            ExpandedExpression = expandedExpression;
        }

        public string Name { get; }
        public FormulaNode Source { get; }
        public string ExpandedExpression { get; }
    }

    public sealed class FormulaScopeExpansion
    {
        internal FormulaScopeExpansion(FormulaScopeKind kind, string name,
            FormulaNode bodyNode, string expandedBody,
            IReadOnlyList<FormulaScopeBinding> bindings,
            Dictionary<string, FormulaScopeExpander.ScopeValue> scope,
            HashSet<string> activeNames)
        {
            Kind = kind;
            Name = name;
            BodyNode = bodyNode;
            ExpandedBody = expandedBody;
            Bindings = bindings;
            Scope = scope;
            ActiveNames = activeNames;
        }

        public FormulaScopeKind Kind { get; }
        public string Name { get; }
        /// <summary>
        /// The BodyNode's source text, or null when there is no BodyNode.
        /// </summary>
        public string Body { get { return BodyNode?.Text; } }
        public FormulaNode BodyNode { get; }
        public string ExpandedBody { get; }
        public IReadOnlyList<FormulaScopeBinding> Bindings { get; }
        internal Dictionary<string, FormulaScopeExpander.ScopeValue> Scope { get; }
        internal HashSet<string> ActiveNames { get; }
    }
}
