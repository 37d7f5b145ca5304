/*
 * Works out what LET and LAMBDA names stand for and writes out an expression with each local name
 * replaced by its parenthesized value. TryDescribeCore recognizes a LET, a LAMBDA definition, an
 * inline LAMBDA call, or a call to a LAMBDA bound locally or returned by the defined-name
 * resolver. It builds a FormulaScopeExpansion whose scope and active-name set can seed later
 * calls. Expand and the Describe methods recurse into each other, carrying a dictionary of
 * ScopeValue entries and the set of stored LAMBDA names under expansion. Depth, length and span
 * failures raise InvalidOperationException, which the public expanding methods turn into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FormulaTracer.Core
{
    /// <summary>Identifies the construct that introduced a formula scope.</summary>
    public enum FormulaScopeKind
    {
        Let,
        LambdaCall,
        LambdaDefinition
    }

    /// <summary>Describes the names introduced inside LET and LAMBDA and produces an exact expansion.</summary>
    public sealed class FormulaScopeExpander
    {
        /// <summary>
        /// TryDescribeCore returns false past this depth, while Expand throws; depth grows by one
        /// with each nested Expand or Describe step.
        /// </summary>
        private const int MaximumDepth = 64;
        /// <summary>
        /// Any expanded text longer than this raises InvalidOperationException.
        /// </summary>
        private const int MaximumExpressionLength = 8192;
        /// <summary>
        /// May be null, in which case only inline and locally bound LAMBDAs can be described.
        /// </summary>
        private readonly Func<string, string> _resolveDefinedName;

        /// <summary>Creates an expander with an optional resolver for stored LAMBDA names.</summary>
        /// <param name="resolveDefinedName">Returns a name's formula definition, excluding the leading equals sign.</param>
        public FormulaScopeExpander(Func<string, string> resolveDefinedName)
        {
            _resolveDefinedName = resolveDefinedName;
        }

        /// <summary>Attempts to describe a LET or LAMBDA call or definition.</summary>
        public bool TryDescribe(FormulaNode node, out FormulaScopeExpansion expansion)
        {
            expansion = null;
            if (node == null) return false;
            try
            {
                // Starts with no local names and no stored LAMBDA under expansion.
                return TryDescribeCore(
                    node,
                    EmptyScope(),
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    0,
                    out expansion);
            }
            catch (InvalidOperationException)
            {
                // Depth, length or span failures from Expand end here as false.
                return false;
            }
        }

        /// <summary>Attempts to describe a formula reached through a formula reference.</summary>
        public bool TryDescribe(
            FormulaNode node,
            FormulaScopeExpansion context,
            out FormulaScopeExpansion expansion)
        {
            // A null context is the same as starting fresh.
            if (context == null) return TryDescribe(node, out expansion);
            expansion = null;
            if (node == null) return false;
            try
            {
                // Copies the context's scope and names, so this call cannot change the earlier
                // expansion while still seeing its names.
                return TryDescribeCore(
                    node,
                    CopyScope(context.Scope),
                    CopyNames(context.ActiveNames),
                    0,
                    out expansion);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Expands all deterministic local names within an expression.</summary>
        public bool TryExpandExpression(FormulaNode node, out string expanded)
        {
            // expanded holds the node's own text on every failure path.
            expanded = node?.Text;
            if (node == null) return false;
            try
            {
                expanded = Expand(
                    node,
                    EmptyScope(),
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                    0);
                // True only when expansion changed the text. For example, LET(x,2,x*3) expands to
                // "((2)*3)".
                return !string.Equals(expanded, node.Text, StringComparison.Ordinal);
            }
            catch (InvalidOperationException)
            {
                expanded = node.Text;
                return false;
            }
        }

        /// <summary>Expands an expression using an earlier-formula scope from its calculation chain.</summary>
        public bool TryExpandExpression(FormulaNode node, FormulaScopeExpansion context, out string expanded)
        {
            if (context == null) return TryExpandExpression(node, out expanded);
            expanded = node?.Text;
            if (node == null) return false;
            try
            {
                // The context's scope is passed without copying because Expand only reads it and
                // the Describe methods copy before adding names. The name set is copied because
                // stored-LAMBDA calls add and remove entries in it.
                expanded = Expand(
                    node,
                    context.Scope,
                    CopyNames(context.ActiveNames),
                    0);
                return !string.Equals(expanded, node.Text, StringComparison.Ordinal);
            }
            catch (InvalidOperationException)
            {
                expanded = node.Text;
                return false;
            }
        }

        /// <summary>Gets the fully expanded definition of a local name visible to a formula.</summary>
        public bool TryGetBinding(FormulaNode node, FormulaScopeExpansion context, out string expanded)
        {
            expanded = null;
            if (node?.Kind != FormulaNodeKind.Name || context == null) return false;
            ScopeValue value;
            // Only a Name node can have a binding, looked up after prefix stripping, so _xlpm.rate
            // and rate find the same entry. The returned text is already fully expanded.
            if (!context.Scope.TryGetValue(NormalizeName(node.Text), out value)) return false;
            expanded = value.Expanded;
            return true;
        }

        private bool TryDescribeCore(
            FormulaNode node,
            Dictionary<string, ScopeValue> scope,
            HashSet<string> activeNames,
            int depth,
            out FormulaScopeExpansion expansion)
        {
            expansion = null;
            if (depth > MaximumDepth) return false;
            // An inline call such as LAMBDA(x,x+1)(5), with or without extra parentheses around
            // the LAMBDA, uses the caller's scope as its definition scope.
            if (node.Kind == FormulaNodeKind.FunctionInvocation && node.Children.Count > 0)
            {
                FormulaNode target = Unwrap(node.Children[0]);
                if (IsFunction(target, "LAMBDA"))
                {
                    return DescribeLambdaCall(
                        node,
                        target,
                        node.Children.Skip(1).ToArray(),
                        "LAMBDA",
                        scope,
                        scope,
                        activeNames,
                        depth,
                        false,
                        out expansion);
                }
            }
            // From here on, only function calls can introduce a scope.
            if (node.Kind != FormulaNodeKind.Function) return false;
            if (IsFunction(node, "LET"))
            {
                return DescribeLet(node, scope, activeNames, depth, out expansion);
            }
            if (IsFunction(node, "LAMBDA"))
            {
                return DescribeLambdaDefinition(node, out expansion);
            }

            // Any other function may be a LAMBDA called by name. A local binding, such as a LET
            // name holding a LAMBDA, takes precedence over a stored defined name.
            string normalizedName = NormalizeName(node.Label);
            string lambdaDefinition = null;
            bool bound = scope.TryGetValue(normalizedName, out var localBinding);
            if (bound)
            {
                lambdaDefinition = localBinding.Expression;
            }
            else if (!activeNames.Contains(normalizedName))
            {
                lambdaDefinition = _resolveDefinedName?.Invoke(normalizedName);
            }
            FormulaNode lambda;
            // Fails unless the definition parses completely as a single LAMBDA.
            if (!TryParseLambda(lambdaDefinition, out lambda)) return false;
            // Only stored names are marked active while their expansion runs; local bindings are
            // not marked.
            if (!bound && !activeNames.Add(normalizedName)) return false;
            try
            {
                return DescribeLambdaCall(
                    node,
                    lambda,
                    node.Children,
                    normalizedName,
                    scope,
                    bound ? localBinding.Scope : scope,
                    activeNames,
                    depth,
                    !bound,
                    out expansion);
            }
            finally
            {
                // Removing the name afterwards lets sibling calls to the same stored LAMBDA expand
                // again.
                if (!bound) activeNames.Remove(normalizedName);
            }
        }

        private bool DescribeLet(
            FormulaNode node,
            Dictionary<string, ScopeValue> outer,
            HashSet<string> activeNames,
            int depth,
            out FormulaScopeExpansion expansion)
        {
            expansion = null;
            // A LET needs name/value pairs plus a body, so an odd child count of at least three;
            // LET(x,1,x) has three.
            if (node.Children.Count < 3 || node.Children.Count % 2 == 0) return false;
            // Works on a copy, so the outer scope is unchanged once the LET ends.
            Dictionary<string, ScopeValue> scope = CopyScope(outer);
            List<FormulaScopeBinding> bindings = new List<FormulaScopeBinding>();
            for (int i = 0; i < node.Children.Count - 1; i += 2)
            {
                FormulaNode nameNode = node.Children[i];
                FormulaNode value = node.Children[i + 1];
                if (nameNode.Kind != FormulaNodeKind.Name) return false;
                string name = NormalizeName(nameNode.Text);
                if (string.IsNullOrWhiteSpace(name)) return false;
                // Each value is expanded with the names bound before it. In LET(x,1,y,x+1,y*2), y
                // expands to "(1)+1" and the body to "((1)+1)*2".
                string expanded = Expand(value, scope, activeNames, depth + 1);
                bindings.Add(new FormulaScopeBinding(name, value, expanded));
                // The stored scope is copied before this name is added, so a LAMBDA bound here
                // later sees earlier names but not its own binding. A repeated name shadows the
                // earlier one for what follows.
                scope[name] = new ScopeValue(value.Text, expanded, CopyScope(scope));
            }
            FormulaNode body = node.Children[node.Children.Count - 1];
            string expandedBody = Expand(body, scope, activeNames, depth + 1);
            // The final scope and name set are returned as copies, ready to serve as a context.
            expansion = new FormulaScopeExpansion(
                FormulaScopeKind.Let,
                "LET",
                body,
                expandedBody,
                bindings,
                CopyScope(scope),
                CopyNames(activeNames));
            return true;
        }

        private static bool DescribeLambdaDefinition(
            FormulaNode node,
            out FormulaScopeExpansion expansion)
        {
            expansion = null;
            // Needs at least a body, and every child before the last must be a parameter name.
            // Parameters carry no values and ExpandedBody stays null.
            if (node.Children.Count == 0) return false;
            List<FormulaScopeBinding> parameters = new List<FormulaScopeBinding>();
            for (int i = 0; i < node.Children.Count - 1; i++)
            {
                if (node.Children[i].Kind != FormulaNodeKind.Name) return false;
                parameters.Add(new FormulaScopeBinding(NormalizeName(node.Children[i].Text), null, null));
            }
            expansion = new FormulaScopeExpansion(
                FormulaScopeKind.LambdaDefinition,
                "LAMBDA",
                node.Children[node.Children.Count - 1],
                null,
                parameters,
                EmptyScope(),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return true;
        }

        private bool DescribeLambdaCall(
            FormulaNode call,
            FormulaNode lambda,
            IReadOnlyList<FormulaNode> arguments,
            string name,
            Dictionary<string, ScopeValue> callerScope,
            Dictionary<string, ScopeValue> definitionScope,
            HashSet<string> activeNames,
            int depth,
            bool named,
            out FormulaScopeExpansion expansion)
        {
            expansion = null;
            int parameterCount = lambda.Children.Count - 1;
            // The argument count must equal the parameter count exactly; LAMBDA(x,y,x+y) takes two
            // arguments.
            if (parameterCount < 0 || arguments.Count != parameterCount) return false;
            // A stored LAMBDA sees only its own parameters, while an inline or LET-bound LAMBDA
            // also sees the local names where it was defined.
            Dictionary<string, ScopeValue> scope = named ? EmptyScope() : CopyScope(definitionScope);
            List<FormulaScopeBinding> bindings = new List<FormulaScopeBinding>(parameterCount);
            // One copy of the caller's names serves as the written-in scope of every argument.
            Dictionary<string, ScopeValue> argumentScope = CopyScope(callerScope);
            for (int i = 0; i < parameterCount; i++)
            {
                FormulaNode parameter = lambda.Children[i];
                if (parameter.Kind != FormulaNodeKind.Name) return false;
                string normalized = NormalizeName(parameter.Text);
                if (string.IsNullOrWhiteSpace(normalized)) return false;
                // Arguments are expanded in the caller's scope, not the LAMBDA's.
                string expanded = Expand(arguments[i], callerScope, activeNames, depth + 1);
                bindings.Add(new FormulaScopeBinding(normalized, arguments[i], expanded));
                // Each parameter keeps the caller's names as its written-in scope, so an argument
                // that is itself a LAMBDA resolves names where it was written when it is called
                // through the parameter.
                scope[normalized] = new ScopeValue(arguments[i].Text, expanded, argumentScope);
            }
            FormulaNode body = lambda.Children[parameterCount];
            // The body sees only the scope built above, where parameters shadow same-named
            // definition-scope names.
            string expandedBody = Expand(body, scope, activeNames, depth + 1);
            expansion = new FormulaScopeExpansion(
                FormulaScopeKind.LambdaCall,
                name,
                body,
                expandedBody,
                bindings,
                CopyScope(scope),
                CopyNames(activeNames));
            return true;
        }

        private string Expand(
            FormulaNode node,
            Dictionary<string, ScopeValue> scope,
            HashSet<string> activeNames,
            int depth)
        {
            // Throws rather than returning false; the public methods catch it.
            if (depth > MaximumDepth) throw new InvalidOperationException("Formula scope is too deep.");
            ScopeValue scoped;
            // A bound name is replaced by its expansion in parentheses, so with x bound to 1+2,
            // x*3 becomes "(1+2)*3" and keeps its precedence.
            if (node.Kind == FormulaNodeKind.Name &&
                scope.TryGetValue(NormalizeName(node.Text), out scoped))
            {
                return Limit("(" + scoped.Expanded + ")");
            }
            // A LAMBDA definition is left as written; its body is expanded only when it is called.
            if (node.Kind == FormulaNodeKind.Function && IsFunction(node, "LAMBDA"))
            {
                return node.Text;
            }
            FormulaScopeExpansion nested;
            // A nested LET or LAMBDA call is replaced by its parenthesized expanded body.
            if (TryDescribeCore(node, scope, activeNames, depth, out nested) &&
                nested.ExpandedBody != null)
            {
                return Limit("(" + nested.ExpandedBody + ")");
            }
            // Leaves, including defined names and names not in scope, keep their text.
            if (node.Children.Count == 0) return node.Text;
            StringBuilder text = new StringBuilder();
            // Rebuilds the node from its own text: gaps between children are copied verbatim and
            // each child is replaced by its expansion. Children must lie in order inside the
            // node's span, or expansion is abandoned.
            int cursor = node.Start;
            foreach (FormulaNode child in node.Children)
            {
                if (child.Start < cursor || child.End > node.End)
                    throw new InvalidOperationException("Invalid formula span.");
                text.Append(node.Text, cursor - node.Start, child.Start - cursor);
                text.Append(Expand(child, scope, activeNames, depth + 1));
                // Length is checked after each child, so an oversized expansion stops early.
                if (text.Length > MaximumExpressionLength)
                    throw new InvalidOperationException("Expanded formula is too long.");
                cursor = child.End;
            }
            text.Append(node.Text, cursor - node.Start, node.End - cursor);
            return Limit(text.ToString());
        }

        private static bool TryParseLambda(string definition, out FormulaNode lambda)
        {
            lambda = null;
            // The definition must parse without diagnostics into a root with exactly one child,
            // and that child, once surrounding parentheses are removed, must be a LAMBDA call.
            if (string.IsNullOrWhiteSpace(definition)) return false;
            FormulaParseResult parsed = new FormulaParser().Parse(definition);
            if (!parsed.IsComplete || parsed.Root.Children.Count != 1) return false;
            lambda = Unwrap(parsed.Root.Children[0]);
            return IsFunction(lambda, "LAMBDA");
        }

        private static FormulaNode Unwrap(FormulaNode node)
        {
            // ((LAMBDA(x,x))) unwraps to the LAMBDA node; a parenthesized node without exactly one
            // child is kept as is.
            while (node.Kind == FormulaNodeKind.Parenthesized && node.Children.Count == 1)
                node = node.Children[0];
            return node;
        }

        private static bool IsFunction(FormulaNode node, string name)
        {
            // Compares the prefix-stripped label case-insensitively, so _xlfn.LET matches LET.
            return node != null && node.Kind == FormulaNodeKind.Function &&
                string.Equals(NormalizeName(node.Label), name, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeName(string name)
        {
            string normalized = name ?? string.Empty;
            // Removes stacked prefixes in any order, for example "_xlpm.rate" becomes "rate"; null
            // becomes empty.
            while (normalized.StartsWith("_xlfn.", StringComparison.OrdinalIgnoreCase) ||
                    normalized.StartsWith("_xlws.", StringComparison.OrdinalIgnoreCase) ||
                    normalized.StartsWith("_xlpm.", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(normalized.IndexOf('.') + 1);
            }
            return normalized;
        }

        private static Dictionary<string, ScopeValue> EmptyScope()
        {
            return new Dictionary<string, ScopeValue>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, ScopeValue> CopyScope(
            Dictionary<string, ScopeValue> source)
        {
            // Copies entries only; the ScopeValue objects, and the scopes they hold, are shared
            // with the source.
            return new Dictionary<string, ScopeValue>(source, StringComparer.OrdinalIgnoreCase);
        }

        private static HashSet<string> CopyNames(HashSet<string> source)
        {
            return new HashSet<string>(source, StringComparer.OrdinalIgnoreCase);
        }

        private static string Limit(string expression)
        {
            if (expression.Length > MaximumExpressionLength)
                throw new InvalidOperationException("Expanded formula is too long.");
            return expression;
        }

        /// <summary>
        /// Holds a local name's original text, its fully expanded text and the scope it was written in.
        /// </summary>
        internal sealed class ScopeValue
        {
            internal ScopeValue(string expression, string expanded, Dictionary<string, ScopeValue> scope)
            {
                Expression = expression;
                Expanded = expanded;
                Scope = scope;
            }

            /// <summary>
            /// Expression is re-parsed when the name is called as a LAMBDA; Expanded is what Expand
            /// substitutes for a reference to the name.
            /// </summary>
            internal string Expression { get; }
            internal string Expanded { get; }
            /// <summary>The local names visible where the value was written.</summary>
            internal Dictionary<string, ScopeValue> Scope { get; }
        }
    }
}
