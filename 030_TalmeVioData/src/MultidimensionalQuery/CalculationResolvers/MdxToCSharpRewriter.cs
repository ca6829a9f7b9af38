/*
 * Rewrites an expression written in MDX style but parsed with the C# parser into C# text that
 * calls MDX helper functions. Case-insensitive lookup tables, filled once by the static
 * constructor, drive most of the rewrites. Known identifiers get canonical spelling,
 * property-style members such as CurrentMember become calls taking _mdxFuncs, and method-style
 * members get _mdxFuncs prepended to their arguments. AND, OR, NOT, =, is and tuples are mapped to
 * &&, ||, !, ==, XL3MdxIs calls and XL3MdxTuple calls. The assignment, tuple and is handlers build
 * a replacement node and pass it to another visit method, so the new node's children are still
 * visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    /// <summary>
    /// Holds no instance state, only the static tables, so one instance can be reused; as with any
    /// Roslyn rewriter, Visit returns a new tree and the input tree is left unchanged.
    /// </summary>
    class MdxToCSharpRewriter : CSharpSyntaxRewriter
    {
        /// <summary>
        /// Shared by every table and by the AND, OR, NOT, True, False and NULL checks, so
        /// "currentmember", "CurrentMember" and "CURRENTMEMBER" all match the same entry.
        /// </summary>
        static StringComparer MdxFunctionIdentifierComparer => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Each table maps an accepted spelling (the key, compared ignoring case) to the spelling
        /// written into the output (the value); the initializers run before the static constructor
        /// body fills them.
        /// </summary>
        static readonly Dictionary<string, string> _MdxObjectMethods = new Dictionary<string, string>(MdxFunctionIdentifierComparer);
        static readonly Dictionary<string, string> _MdxObjectProperties = new Dictionary<string, string>(MdxFunctionIdentifierComparer);
        static readonly Dictionary<string, string> _MdxStaticMethods = new Dictionary<string, string>(MdxFunctionIdentifierComparer);
        static readonly Dictionary<string, string> _MdxVbaMethods = new Dictionary<string, string>(MdxFunctionIdentifierComparer);
        /// <summary>
        /// Only consulted for calls by plain name in VisitInvocationExpression; IdentifierFrom does
        /// not search it, so these names keep whatever casing they were written with.
        /// </summary>
        static readonly Dictionary<string, string> _MdxNullReplacementFunctions = new Dictionary<string, string>(MdxFunctionIdentifierComparer);
        static readonly Dictionary<string, string> _MdxFlags = new Dictionary<string, string>(MdxFunctionIdentifierComparer);
        /// <summary>
        /// Runs once, before the first use of the type; because Dictionary.Add throws on a key
        /// already present (here compared ignoring case), adding a name twice to one table makes
        /// type initialization fail.
        /// </summary>
        static MdxToCSharpRewriter()
        {
            // Maps a name to itself, so a lookup with any casing returns the canonical spelling,
            // e.g. "lag" returns "Lag".
            void addIdentifier(Dictionary<string, string> dict, string id)
            {
                dict.Add(id, id);
            }

            // Adds every member name of the given enum as a flag identifier; two of these enums
            // sharing a member name would make the second Add throw.
            void addFlags(System.Type enumType)
            {
                foreach (var name in System.Enum.GetNames(enumType))
                {
                    addIdentifier(_MdxFlags, name);
                }
            }

            addIdentifier(_MdxObjectMethods, "Item");
            addIdentifier(_MdxObjectMethods, "Lead");
            addIdentifier(_MdxObjectMethods, "Lag");
            addIdentifier(_MdxObjectMethods, "Levels");
            addIdentifier(_MdxObjectMethods, "Properties");
            addIdentifier(_MdxObjectProperties, "CurrentMember");
            addIdentifier(_MdxObjectProperties, "DefaultMember");
            addIdentifier(_MdxObjectProperties, "NextMember");
            addIdentifier(_MdxObjectProperties, "PrevMember");
            addIdentifier(_MdxObjectProperties, "FirstChild");
            addIdentifier(_MdxObjectProperties, "LastChild");
            addIdentifier(_MdxObjectProperties, "FirstSibling");
            addIdentifier(_MdxObjectProperties, "LastSibling");
            addIdentifier(_MdxObjectProperties, "NextSibling");
            addIdentifier(_MdxObjectProperties, "PrevSibling");
            addIdentifier(_MdxObjectProperties, "Children");
            addIdentifier(_MdxObjectProperties, "Siblings");
            addIdentifier(_MdxObjectProperties, "Level");
            addIdentifier(_MdxObjectProperties, "Ordinal");
            addIdentifier(_MdxObjectProperties, "Members");
            addIdentifier(_MdxObjectProperties, "Parent");
            addIdentifier(_MdxObjectProperties, "UniqueName");
            // These four are the only entries whose value differs from the key: the underscore
            // spelling is accepted and rewritten to the name without the underscore.
            _MdxObjectProperties.Add("Unique_Name", "UniqueName");
            _MdxObjectProperties.Add("Member_Caption", "MemberCaption");
            _MdxObjectProperties.Add("Member_Name", "MemberName");
            _MdxObjectProperties.Add("Member_Key", "MemberKey");
            addIdentifier(_MdxStaticMethods, "Aggregate");
            addIdentifier(_MdxStaticMethods, "Sum");
            addIdentifier(_MdxStaticMethods, "Avg");
            addIdentifier(_MdxStaticMethods, "Median");
            addIdentifier(_MdxStaticMethods, "Min");
            addIdentifier(_MdxStaticMethods, "Max");
            addIdentifier(_MdxStaticMethods, "Count");
            addIdentifier(_MdxStaticMethods, "LastPeriods");
            addIdentifier(_MdxStaticMethods, "OpeningPeriod");
            addIdentifier(_MdxStaticMethods, "ClosingPeriod");
            addIdentifier(_MdxStaticMethods, "PeriodsToDate");
            addIdentifier(_MdxStaticMethods, "Ytd");
            addIdentifier(_MdxStaticMethods, "Qtd");
            addIdentifier(_MdxStaticMethods, "Mtd");
            addIdentifier(_MdxStaticMethods, "ParallelPeriod");
            addIdentifier(_MdxStaticMethods, "Cousin");
            addIdentifier(_MdxStaticMethods, "Head");
            addIdentifier(_MdxStaticMethods, "Tail");
            addIdentifier(_MdxStaticMethods, "Subset");
            addIdentifier(_MdxStaticMethods, "Ancestor");
            addIdentifier(_MdxStaticMethods, "Ancestors");
            addIdentifier(_MdxStaticMethods, "Ascendants");
            addIdentifier(_MdxStaticMethods, "Descendants");
            addIdentifier(_MdxStaticMethods, "Union");
            addIdentifier(_MdxStaticMethods, "Intersect");
            addIdentifier(_MdxStaticMethods, "Except");
            addIdentifier(_MdxStaticMethods, "Crossjoin");
            addIdentifier(_MdxStaticMethods, "Filter");
            addIdentifier(_MdxStaticMethods, "NonEmpty");
            addIdentifier(_MdxStaticMethods, "Exists");
            addIdentifier(_MdxStaticMethods, "IIf");
            addIdentifier(_MdxStaticMethods, "IsEmpty");
            addIdentifier(_MdxStaticMethods, "IsAncestor");
            addIdentifier(_MdxStaticMethods, "IsLeaf");
            addIdentifier(_MdxStaticMethods, "IsSibling");
            addIdentifier(_MdxStaticMethods, "Divide");
            addIdentifier(_MdxStaticMethods, "CoalesceEmpty");
            addIdentifier(_MdxStaticMethods, "StrToValue");
            addIdentifier(_MdxStaticMethods, "StrToMember");
            addIdentifier(_MdxStaticMethods, "XL3TagToMember");
            addIdentifier(_MdxStaticMethods, "XL3TagToSet");
            addIdentifier(_MdxVbaMethods, "Abs");
            addIdentifier(_MdxVbaMethods, "Power");
            addIdentifier(_MdxVbaMethods, "Sqrt");
            addIdentifier(_MdxVbaMethods, "Log");
            addIdentifier(_MdxVbaMethods, "Log10");
            addIdentifier(_MdxVbaMethods, "Round");
            addIdentifier(_MdxVbaMethods, "CBool");
            addIdentifier(_MdxVbaMethods, "CDbl");
            addIdentifier(_MdxVbaMethods, "CInt");
            addIdentifier(_MdxVbaMethods, "CLng");
            addIdentifier(_MdxVbaMethods, "CDate");
            addIdentifier(_MdxVbaMethods, "Mod");
            addIdentifier(_MdxVbaMethods, "CStr");
            addIdentifier(_MdxVbaMethods, "Format");
            addIdentifier(_MdxVbaMethods, "InStr");
            addIdentifier(_MdxVbaMethods, "Left");
            addIdentifier(_MdxVbaMethods, "Mid");
            addIdentifier(_MdxVbaMethods, "Right");
            addIdentifier(_MdxVbaMethods, "UCase");
            addIdentifier(_MdxVbaMethods, "LCase");
            addIdentifier(_MdxVbaMethods, "Len");
            addIdentifier(_MdxVbaMethods, "Trim");
            addIdentifier(_MdxVbaMethods, "LTrim");
            addIdentifier(_MdxVbaMethods, "RTrim");
            addIdentifier(_MdxVbaMethods, "Replace");
            addIdentifier(_MdxVbaMethods, "DDB");
            addIdentifier(_MdxVbaMethods, "FV");
            addIdentifier(_MdxVbaMethods, "IPmt");
            addIdentifier(_MdxVbaMethods, "IRR");
            addIdentifier(_MdxVbaMethods, "MIRR");
            addIdentifier(_MdxVbaMethods, "NPer");
            addIdentifier(_MdxVbaMethods, "NPV");
            addIdentifier(_MdxVbaMethods, "Pmt");
            addIdentifier(_MdxVbaMethods, "PPmt");
            addIdentifier(_MdxVbaMethods, "PV");
            addIdentifier(_MdxVbaMethods, "Rate");
            addIdentifier(_MdxVbaMethods, "SLN");
            addIdentifier(_MdxVbaMethods, "SYD");

            addIdentifier(_MdxNullReplacementFunctions, "XL3MdxSet");
            addIdentifier(_MdxNullReplacementFunctions, "XL3MdxRange");

            // Flag names come from the enum definitions themselves, so adding a member to one of
            // these enums makes it recognised here automatically.
            addFlags(typeof(DescendantsFlags));
            addFlags(typeof(SetOperatorFlags));
            addFlags(typeof(CountFlags));
            addFlags(typeof(OrderFlags));
            addFlags(typeof(StrToFlags));
            addFlags(typeof(StringCompareMethods));
        }
        /// <summary>
        /// Only plain "=" is treated as MDX equality; compound forms such as += fall through to the
        /// base rewriter unchanged.
        /// </summary>
        public override SyntaxNode VisitAssignmentExpression(AssignmentExpressionSyntax node)
        {
            if (node.Kind() == SyntaxKind.SimpleAssignmentExpression)
            {
                // SyntaxFactory supplies the == token, so "a = b" becomes an equality of the same
                // two operands; going through VisitBinaryExpression keeps both operands rewritten.
                var assignmentExpression = SyntaxFactory.BinaryExpression(SyntaxKind.EqualsExpression, node.Left, node.Right);
                return VisitBinaryExpression(assignmentExpression);
            }
            return base.VisitAssignmentExpression(node);
        }

        /// <summary>
        /// A parenthesised list of two or more items, such as (a, b), parses as a C# tuple and is
        /// turned into the call XL3MdxTuple(a, b).
        /// </summary>
        public override SyntaxNode VisitTupleExpression(TupleExpressionSyntax node)
        {
            // The tuple's leading and trailing trivia are moved onto the call so surrounding
            // whitespace survives; visiting the call then rewrites each element as an argument.
            var xl3MdxTuple = SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName("XL3MdxTuple"), SyntaxFactory.ArgumentList(node.Arguments))
                .WithLeadingTrivia(node.GetLeadingTrivia())
                .WithTrailingTrivia(node.GetTrailingTrivia());

            return VisitInvocationExpression(xl3MdxTuple);
        }
        public override SyntaxNode VisitBinaryExpression(BinaryExpressionSyntax node)
        {
            // Only reached for "x is T" where the right side parses as a type; "x is null" and
            // other constant patterns come through VisitIsPatternExpression instead.
            if (node.Kind() == SyntaxKind.IsExpression)
            {
                var newArgs = new SeparatedSyntaxList<ArgumentSyntax>();
                newArgs = newArgs.Add(SyntaxFactory.Argument(node.Left));
                newArgs = newArgs.Add(SyntaxFactory.Argument(node.Right));
                // Both forms end as XL3MdxIs(left, right), so the helper receives the operands as
                // ordinary arguments.
                var xl3MdxIs = SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName("XL3MdxIs"), SyntaxFactory.ArgumentList(newArgs))
                .WithLeadingTrivia(node.GetLeadingTrivia())
                .WithTrailingTrivia(node.GetTrailingTrivia());
                return VisitInvocationExpression(xl3MdxIs);
            }
            return base.VisitBinaryExpression(node);
        }

        /// <summary>
        /// Handles forms like "x is null" by turning the pattern back into expression text, giving
        /// XL3MdxIs(x, null).
        /// </summary>
        public override SyntaxNode VisitIsPatternExpression(IsPatternExpressionSyntax node)
        {
            var newArgs = new SeparatedSyntaxList<ArgumentSyntax>();
            newArgs = newArgs.Add(SyntaxFactory.Argument(node.Expression));
            // The pattern's full text, trivia included, is reparsed as an expression;
            // consumeFullText requires the whole text to form one expression.
            newArgs = newArgs.Add(SyntaxFactory.Argument(SyntaxFactory.ParseExpression(node.Pattern.ToFullString(), consumeFullText: true)));
            var xl3MdxIs = SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName("XL3MdxIs"), SyntaxFactory.ArgumentList(newArgs))
               .WithLeadingTrivia(node.GetLeadingTrivia())
               .WithTrailingTrivia(node.GetTrailingTrivia());
            return VisitInvocationExpression(xl3MdxIs);

        }
        public override SyntaxNode VisitInvocationExpression(InvocationExpressionSyntax node)
        {

            // Method-style members are recognised only after a dot, e.g. a.Lag(1) becomes
            // a.Lag(_mdxFuncs, 1), and the base visit then canonicalizes a.lag to a.Lag.
            if (node.Expression is MemberAccessExpressionSyntax member)
            {
                if (_MdxObjectMethods.TryGetValue(member.Name.Identifier.Text, out var objectMethod))
                {
                    var args = node.ArgumentList.Arguments;
                    // If _mdxFuncs is already the first argument the call is left as is, so
                    // visiting an already rewritten tree does not prepend it a second time.
                    if (args.FirstOrDefault()?.Expression is IdentifierNameSyntax idType)
                    {
                        if (idType.Identifier.Text == "_mdxFuncs")
                        {
                            // it's already there. We can ignore it.
                            return base.VisitInvocationExpression(node);
                        }
                    }
                    // _mdxFuncs goes first and the original arguments follow in order; a call with
                    // no arguments ends up with _mdxFuncs alone.
                    var newArgs = new SeparatedSyntaxList<ArgumentSyntax>();
                    newArgs = newArgs.Add(SyntaxFactory.Argument(SyntaxFactory.IdentifierName("_mdxFuncs")));
                    newArgs = newArgs.AddRange(node.ArgumentList.Arguments);
                    node = UpdateArguments(node, newArgs);
                }
            }
            else if (node.Expression is IdentifierNameSyntax ident)
            {
                // For calls by plain name such as XL3MdxSet(a, NULL), NULL arguments must become
                // null literals here, because VisitIdentifierName would otherwise leave them as
                // identifiers.
                if (_MdxNullReplacementFunctions.TryGetValue(ident.Identifier.Text, out var replacementFunction))
                {
                    if (TryConvertNullIdentifiersToNullLiterals(node.ArgumentList, out var newArgs))
                    {
                        node = UpdateArguments(node, newArgs);
                    }
                }
            }

            return base.VisitInvocationExpression(node);
        }
        private static ParenthesizedExpressionSyntax ConvertIIfToConditional(InvocationExpressionSyntax node)
        {
            var args = node.ArgumentList.Arguments;
            if (args.Count < 2 || args.Count > 3)
                throw new ArgumentException("IIf must have 2 or 3 arguments");
            var condition = args[0].Expression;
            var ifTrue = args[1].Expression;
            var ifFalse = args.Count == 3 ? args[2].Expression : SyntaxFactory.IdentifierName("Null");
            var condExpr = SyntaxFactory.ConditionalExpression(condition, ifTrue, ifFalse);
            return SyntaxFactory.ParenthesizedExpression(condExpr);
        }

        /// <summary>
        /// Lowercase null already parses as a literal, so this catches the other casings, such as
        /// NULL or Null, that parse as identifiers.
        /// </summary>
        static bool HasNullArg(ArgumentSyntax arg)
        {
            if (arg.Expression is IdentifierNameSyntax ident)
            {
                return MdxFunctionIdentifierComparer.Equals(ident.Identifier.Text, "NULL");
            }
            return false;
        }

        /// <summary>
        /// Returns false and leaves newArgs at its default when no argument is a NULL identifier,
        /// so the caller keeps the original argument list.
        /// </summary>
        private static bool TryConvertNullIdentifiersToNullLiterals(ArgumentListSyntax argumentList, out SeparatedSyntaxList<ArgumentSyntax> newArgs)
        {
            newArgs = default;
            // replace NULL identifiers with null literals in arguments
            if (argumentList.Arguments.Any(HasNullArg))
            {
                newArgs = new SeparatedSyntaxList<ArgumentSyntax>();
                newArgs = newArgs.AddRange(
                       argumentList.Arguments.Select(arg =>
                       {
                           if (HasNullArg(arg))
                           {
                               var newArg = arg.WithExpression(SyntaxFactory.LiteralExpression(SyntaxKind.NullLiteralExpression));
                               // Replacing the expression drops the trivia that sat on its tokens;
                               // copying it back from the old argument keeps the spacing around
                               // each argument.
                               return newArg.WithTriviaFrom(arg);
                           }
                           return arg;
                       })
                     );
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the arguments are swapped, so the original parentheses and their trivia are kept.
        /// </summary>
        private static InvocationExpressionSyntax UpdateArguments(InvocationExpressionSyntax node, SeparatedSyntaxList<ArgumentSyntax> args)
        {
            var argList = node.ArgumentList.WithArguments(args);
            node = node.WithArgumentList(argList);
            return node;
        }

        /// <summary>
        /// Unlike the method table, property names are matched on any member access, not just on
        /// calls, and the access becomes a call with _mdxFuncs as its only argument.
        /// </summary>
        public override SyntaxNode VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // includes things like CurrentMember and NextMember etc.
            if (_MdxObjectProperties.TryGetValue(node.Name.Identifier.Text, out var objectProperty))
            {
                // The same step also fixes casing, e.g. x.currentmember is renamed to
                // x.CurrentMember before the call is built.
                if (node.Name.Identifier.Text != objectProperty)
                {
                    // Use MemberCaption instead of Member_Caption
                    node = node.WithName(node.Name.WithIdentifier(SyntaxFactory.Identifier(objectProperty)));
                }

                var args = new SeparatedSyntaxList<ArgumentSyntax>();
                args = args.Add(SyntaxFactory.Argument(SyntaxFactory.IdentifierName("_mdxFuncs")));



                // The base visit is not called on this path, so the left side is visited here
                // explicitly; chains then convert at every level, e.g. x.Parent.Parent becomes
                // x.Parent(_mdxFuncs).Parent(_mdxFuncs).
                if (this.Visit(node.Expression) is ExpressionSyntax expr)
                {
                    node = node.WithExpression(expr);
                }

                // Trailing trivia is removed from the member access so the new argument list
                // follows the name directly.
                return SyntaxFactory.InvocationExpression(node.WithoutTrailingTrivia(), SyntaxFactory.ArgumentList(args));
            }
            return base.VisitMemberAccessExpression(node);
        }
        public override SyntaxNode VisitArgument(ArgumentSyntax node)
        {
            if (node.Expression is IdentifierNameSyntax ident)
            {
                // from book: ParallelPeriod function has optional 2nd argument (Numeric_expression) and this must evaluate to a positive or negative integer. This value indicates the number of periods to go back of forward from MemberThe default is 1.
                if (ident.Identifier.Text == "")
                {
                    // Only a gap in a call by plain name can get a default, e.g. ParallelPeriod(m,
                    // , x) becomes ParallelPeriod(m, 1, x); any other empty argument becomes null.
                    if (TryGetArgumentInfo(node, out var functionName, out var argumentIndex) && TryGetDefaultArgument(functionName, argumentIndex, out var expr))
                    {
                        node = node.WithExpression(expr);
                    }
                    else
                    {
                        node = node.WithExpression(
                            SyntaxFactory.LiteralExpression(SyntaxKind.NullLiteralExpression)
                        );
                    }
                }
            }
            return base.VisitArgument(node);
        }

        /// <summary>
        /// Succeeds only when the argument sits directly in the argument list of a call whose
        /// callee is a bare identifier; arguments of member-access calls such as a.Lag(...) return
        /// false.
        /// </summary>
        bool TryGetArgumentInfo(ArgumentSyntax node, out string functionName, out int argumentIndex)
        {
            functionName = null;
            argumentIndex = -1;
            if (node.Parent is ArgumentListSyntax argumentList && argumentList.Parent is InvocationExpressionSyntax invocation && invocation.Expression is IdentifierNameSyntax functionIdentifier)
            {
                functionName = functionIdentifier.Identifier.Text;
                // Zero-based position among the arguments, so the second argument has index 1.
                argumentIndex = argumentList.Arguments.IndexOf(node);
            }
            return functionName != null && argumentIndex > -1;
        }

        /// <summary>
        /// The function name is compared exactly, with case, and ParallelPeriod's second argument
        /// is the only slot that has a default, the literal 1.
        /// </summary>
        bool TryGetDefaultArgument(string functionName, int argumentIndex, out ExpressionSyntax expr)
        {
            expr = null;

            if (functionName == "ParallelPeriod" && argumentIndex == 1)
            {
                expr = SyntaxFactory.LiteralExpression(SyntaxKind.NumericLiteralExpression, SyntaxFactory.Literal(1));
            }
            return expr != null;
        }

        /// <summary>
        /// Returns either a renamed identifier or a different expression that takes the
        /// identifier's place, which is why the return type is SyntaxNode.
        /// </summary>
        public override SyntaxNode VisitIdentifierName(IdentifierNameSyntax node)
        {
            // A name found in the tables but already spelled canonically skips this branch and
            // falls through to the keyword checks below.
            if (IdentifierFrom(node.Identifier.Text, out string replacement) && node.Identifier.Text != replacement)
            {
                node = node.WithIdentifier(SyntaxFactory.Identifier(replacement));
            }
            else if (MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "AND") || MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "OR"))
            {
                // Both operands are empty identifiers, so the node's text reads " && " or " || "
                // and joins the expressions already on either side once the tree is turned back
                // into text.
                return SyntaxFactory.BinaryExpression(
                    MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "AND") ? SyntaxKind.LogicalAndExpression : SyntaxKind.LogicalOrExpression,
                    BlankIdentifier,
                    BlankIdentifier)
                    .WithLeadingTrivia(SingleSpaceTrivia)
                    .WithTrailingTrivia(SingleSpaceTrivia);
            }
            else if (MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "NOT"))
            {
                // Parsing "!" alone yields a negation with an empty operand whose text is just
                // "!", placed between spaces like the AND and OR forms.
                return SyntaxFactory.ParseExpression("!", consumeFullText: true)
                    .WithLeadingTrivia(SingleSpaceTrivia)
                    .WithTrailingTrivia(SingleSpaceTrivia);
            }
            else if (MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "True") || MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "False"))
            {
                // Any casing, e.g. TRUE, becomes the C# literal true or false.
                return SyntaxFactory.LiteralExpression(MdxFunctionIdentifierComparer.Equals(node.Identifier.Text, "True") ? SyntaxKind.TrueLiteralExpression : SyntaxKind.FalseLiteralExpression)
                    .WithLeadingTrivia(SingleSpaceTrivia)
                    .WithTrailingTrivia(SingleSpaceTrivia);
            }
            return base.VisitIdentifierName(node);
        }
        /// <summary>
        /// Creates a fresh empty identifier on each access, used as an operand placeholder that
        /// prints no text.
        /// </summary>
        private IdentifierNameSyntax BlankIdentifier => SyntaxFactory.IdentifierName(string.Empty);
        /// <summary>
        /// A new array holding one space is built on each access.
        /// </summary>
        private SyntaxTrivia[] SingleSpaceTrivia => new SyntaxTrivia[] { SyntaxFactory.SyntaxTrivia(SyntaxKind.WhitespaceTrivia, " ") };

        /// <summary>
        /// Tables are searched in the order written and the first one holding the name supplies
        /// outText; the null-replacement table is not searched.
        /// </summary>
        static bool IdentifierFrom(string text, out string outText)
        {
            return _MdxObjectMethods.TryGetValue(text, out outText)
                   || _MdxObjectProperties.TryGetValue(text, out outText)
                   || _MdxStaticMethods.TryGetValue(text, out outText)
                   || _MdxVbaMethods.TryGetValue(text, out outText)
                   || _MdxFlags.TryGetValue(text, out outText);
        }
    }
}
