/*
 * Reformats MDX query text by first splitting it into tokens (keywords, bracketed names, strings,
 * numbers, comments, punctuation) and then replaying those tokens through a stateful emitter that
 * rebuilds the text with line breaks and two-space indentation. Format drives the pipeline:
 * Tokenize, then Emit, which pairs every bracket with its partner before the emitter runs so it
 * can look ahead when choosing a layout. Whitespace from the input is dropped, so all output
 * spacing comes from the emitter's rules. Each Emit call creates its own Emitter, so indentation
 * and clause state never carry over between queries. Any exception from either stage is logged and
 * the input is returned as it was.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalmeVio.Logging;

namespace TalmeVio.View.DataView
{
    /// <summary>
    /// Formats MDX query text for the view: WITH / SELECT / axis / tuple / set layout,
    /// and standalone CELL PROPERTIES clauses.
    /// </summary>
    public class MdxFormatter
    {
        /// <summary>
        /// Spaces per indent level; AppendIndent multiplies the level by this, so level 2 becomes
        /// four spaces.
        /// </summary>
        private const int IndentSize = 2;

        /// <summary>
        /// The instance holds no state; all work is done by static helpers and a new Emitter for
        /// each call, so one instance can format any number of queries.
        /// </summary>
        public MdxFormatter()
        {
        }

        /// <summary>
        /// Formats MDX for the UI. On a tokenizer or emit failure, the original query is
        /// returned unchanged so the user can fix a typo manually.
        /// </summary>
        public string Format(string mdx)
        {
            // Null and empty input skip tokenizing and are returned exactly as given.
            if (string.IsNullOrEmpty(mdx))
            {
                return mdx;
            }

            try
            {
                // Tokenizing throws FormatException on an unclosed comment, string or bracket
                // name, which lands in the catch below.
                List<Token> tokens = Tokenize(mdx);
                return Emit(tokens);
            }
            catch (Exception e)
            {
                // The logger is resolved only on failure, through the global service provider.
                ITalmeVioLogger logger = ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
                logger.Warning(e, "Error formatting mdx {mdx}", mdx);
                return mdx;
            }
        }

        #region Tokenizer

        /// <summary>
        /// Tried in array order at the start of each word, case-insensitively; the first phrase
        /// that matches and ends at a word boundary wins. Two-word phrases are compared as one
        /// substring, so they match only with exactly one space between the words (a line break
        /// between NON and EMPTY would not match). The token stores this canonical uppercase text,
        /// not the input's casing.
        /// </summary>
        private static readonly string[] KeywordPhrases = new[]
        {
            // Multi-word phrases first.
            "CELL PROPERTIES",
            "DIMENSION PROPERTIES",
            "NON EMPTY",
            "WITH",
            "SELECT",
            "FROM",
            "WHERE",
            "MEMBER",
            "MEASURE",
            "SET",
            "ON",
            "AS"
        };

        /// <summary>
        /// Single left-to-right pass over the text; each branch consumes at least one character,
        /// and the order of checks matters: comment openers are tested before a lone '/' or '-',
        /// and the unary-minus test runs before '-' falls through to a bare token.
        /// </summary>
        private static List<Token> Tokenize(string mdx)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;

            while (i < mdx.Length)
            {
                char c = mdx[i];

                // Whitespace is not kept as a token; line breaks and spacing in the input have no
                // effect on the output layout.
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (c == '/' && i + 1 < mdx.Length && mdx[i + 1] == '*')
                {
                    tokens.Add(ReadBlockComment(mdx, ref i));
                    continue;
                }

                // Both '//' and '--' start a line comment and are read by the same helper.
                if (c == '/' && i + 1 < mdx.Length && mdx[i + 1] == '/')
                {
                    tokens.Add(ReadLineComment(mdx, ref i));
                    continue;
                }

                if (c == '-' && i + 1 < mdx.Length && mdx[i + 1] == '-')
                {
                    tokens.Add(ReadLineComment(mdx, ref i));
                    continue;
                }

                // A minus directly followed by a digit becomes part of the number only where a
                // value is expected; for example "(-1" yields Number "-1", while "2-1" yields
                // Number "2", bare "-" and Number "1".
                if (c == '-' && i + 1 < mdx.Length && char.IsDigit(mdx[i + 1]) && IsUnaryMinusContext(tokens))
                {
                    i++;
                    Token number = ReadNumber(mdx, ref i);
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = "-" + number.Text });
                    continue;
                }

                if (c == '\'' || c == '"')
                {
                    tokens.Add(ReadString(mdx, ref i));
                    continue;
                }

                // A name starting with '[' may continue with '.', '&' and further segments, so a
                // whole member path becomes one Identifier token.
                if (c == '[')
                {
                    tokens.Add(ReadQualifiedBracketName(mdx, ref i));
                    continue;
                }

                // Only these six characters become Punct tokens; other symbols such as '=', ':' or
                // '.' fall through to the bare-token fallback as one-character Identifier tokens.
                if (c == '(' || c == ')' || c == '{' || c == '}' || c == '*' || c == ',')
                {
                    tokens.Add(new Token { Kind = TokenKind.Punct, Text = c.ToString() });
                    i++;
                    continue;
                }

                // Keywords are tried only at the start of a word, and ReadWord consumes whole
                // words, so "ON" inside "COLUMNS" is never seen as a keyword.
                if (char.IsLetter(c) || c == '_')
                {
                    if (TryReadKeyword(mdx, i, out string keyword, out KeywordType keywordType, out int keywordLength))
                    {
                        tokens.Add(new Token { Kind = TokenKind.Keyword, Text = keyword, Keyword = keywordType });
                        i += keywordLength;
                        continue;
                    }

                    tokens.Add(ReadWord(mdx, ref i));
                    continue;
                }

                // Unsigned number; a signed one was already handled by the unary-minus branch
                // above.
                if (char.IsDigit(c))
                {
                    tokens.Add(ReadNumber(mdx, ref i));
                    continue;
                }

                // Fallback: emit single char.
                tokens.Add(ReadBareToken(mdx, ref i));
            }

            return tokens;
        }

        private static Token ReadBlockComment(string mdx, ref int i)
        {
            int start = i;
            i += 2; // skip /*

            while (i < mdx.Length)
            {
                if (mdx[i] == '*' && i + 1 < mdx.Length && mdx[i + 1] == '/')
                {
                    i += 2;
                    return new Token { Kind = TokenKind.BlockComment, Text = mdx.Substring(start, i - start) };
                }

                i++;
            }

            throw new FormatException("Unclosed block comment.");
        }

        /// <summary>
        /// Stops before the line break and leaves it for the main loop's whitespace skip; a comment
        /// at the end of input runs to the last character.
        /// </summary>
        private static Token ReadLineComment(string mdx, ref int i)
        {
            int start = i;
            while (i < mdx.Length && mdx[i] != '\r' && mdx[i] != '\n')
            {
                i++;
            }

            return new Token { Kind = TokenKind.LineComment, Text = mdx.Substring(start, i - start) };
        }

        /// <summary>
        /// Handles both quote styles; only the quote that opened the literal can close it, and a
        /// doubled quote is an escape, so 'It''s' is read as one token whose text includes the
        /// outer quotes.
        /// </summary>
        private static Token ReadString(string mdx, ref int i)
        {
            char quote = mdx[i];
            int start = i;
            i++;

            while (i < mdx.Length)
            {
                if (mdx[i] == quote)
                {
                    if (i + 1 < mdx.Length && mdx[i + 1] == quote)
                    {
                        // Escaped quote ''.
                        i += 2;
                        continue;
                    }

                    i++;
                    return new Token { Kind = TokenKind.String, Text = mdx.Substring(start, i - start) };
                }

                i++;
            }

            throw new FormatException("Unclosed string literal.");
        }

        /// <summary>
        /// Reads one bracket segment, then keeps extending while the next characters continue a
        /// member path: ".[" adds a segment, ".&amp;" adds a key segment when a bracket follows,
        /// "." plus a letter adds a plain word such as Members or Children, and "&amp;[" adds a key
        /// segment directly. For example "[Product].[Category].&amp;[4].Children" becomes a single
        /// Identifier token.
        /// </summary>
        private static Token ReadQualifiedBracketName(string mdx, ref int i)
        {
            int start = i;
            ReadBracketSegment(mdx, ref i);

            while (i < mdx.Length)
            {
                if (mdx[i] == '.' && i + 1 < mdx.Length)
                {
                    if (mdx[i + 1] == '[')
                    {
                        i++;
                        ReadBracketSegment(mdx, ref i);
                        continue;
                    }

                    if (mdx[i + 1] == '&')
                    {
                        i += 2;
                        if (i < mdx.Length && mdx[i] == '[')
                        {
                            ReadBracketSegment(mdx, ref i);
                        }

                        continue;
                    }

                    if (char.IsLetter(mdx[i + 1]))
                    {
                        i++;
                        while (i < mdx.Length && (char.IsLetterOrDigit(mdx[i]) || mdx[i] == '_'))
                        {
                            i++;
                        }

                        continue;
                    }
                }

                if (mdx[i] == '&' && i + 1 < mdx.Length && mdx[i + 1] == '[')
                {
                    i++;
                    ReadBracketSegment(mdx, ref i);
                    continue;
                }

                // Any other character ends the name without being consumed, so the main loop
                // tokenizes it next.
                break;
            }

            return new Token { Kind = TokenKind.Identifier, Text = mdx.Substring(start, i - start) };
        }

        /// <summary>
        /// The caller must be positioned on '[' or this throws; on return i points just past the
        /// closing ']'.
        /// </summary>
        private static void ReadBracketSegment(string mdx, ref int i)
        {
            if (i >= mdx.Length || mdx[i] != '[')
            {
                throw new FormatException("Expected bracket identifier.");
            }

            i++;
            while (i < mdx.Length)
            {
                if (mdx[i] == ']')
                {
                    // A doubled "]]" is an escaped bracket inside the name, so "[a]]b]" is one
                    // segment, not a segment followed by "b]".
                    if (i + 1 < mdx.Length && mdx[i + 1] == ']')
                    {
                        i += 2;
                        continue;
                    }

                    i++;
                    return;
                }

                i++;
            }

            throw new FormatException("Unclosed bracket identifier.");
        }

        /// <summary>
        /// Does not advance the position; on success the caller adds the returned length. The out
        /// values are meaningful only when true is returned, which is why keywordType starts at an
        /// arbitrary member.
        /// </summary>
        private static bool TryReadKeyword(string mdx, int start, out string keyword, out KeywordType keywordType, out int length)
        {
            keyword = null;
            keywordType = KeywordType.With;
            length = 0;

            foreach (string phrase in KeywordPhrases)
            {
                if (start + phrase.Length > mdx.Length)
                {
                    continue;
                }

                if (!string.Equals(mdx.Substring(start, phrase.Length), phrase, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Word-boundary check: a phrase followed by a letter, digit or underscore is a
                // prefix of a longer identifier, so "SETS" or "ONE" are not treated as SET or ON.
                if (start + phrase.Length < mdx.Length)
                {
                    char next = mdx[start + phrase.Length];
                    if (char.IsLetterOrDigit(next) || next == '_')
                    {
                        continue;
                    }
                }

                keyword = phrase;
                length = phrase.Length;
                // Maps the matched phrase to its enum member; the throwing arm is reached only if
                // a phrase is added to KeywordPhrases without a matching arm here.
                keywordType = phrase.ToUpperInvariant() switch
                {
                    "WITH" => KeywordType.With,
                    "SELECT" => KeywordType.Select,
                    "FROM" => KeywordType.From,
                    "WHERE" => KeywordType.Where,
                    "ON" => KeywordType.On,
                    "AS" => KeywordType.As,
                    "MEMBER" => KeywordType.Member,
                    "SET" => KeywordType.Set,
                    "MEASURE" => KeywordType.Measure,
                    "CELL PROPERTIES" => KeywordType.CellProperties,
                    "DIMENSION PROPERTIES" => KeywordType.DimensionProperties,
                    "NON EMPTY" => KeywordType.NonEmpty,
                    _ => throw new InvalidOperationException("Unknown keyword phrase.")
                };

                return true;
            }

            return false;
        }

        /// <summary>
        /// Consumes letters, digits and underscores; it is called only when the first character is
        /// a letter or underscore, so it always reads at least one character.
        /// </summary>
        private static Token ReadWord(string mdx, ref int i)
        {
            int start = i;
            while (i < mdx.Length && (char.IsLetterOrDigit(mdx[i]) || mdx[i] == '_'))
            {
                i++;
            }

            return new Token { Kind = TokenKind.Identifier, Text = mdx.Substring(start, i - start) };
        }

        /// <summary>
        /// Decides whether a '-' before a digit is a sign rather than subtraction by looking at the
        /// last token read: start of input, any keyword, '(' or ',' all expect a value next.
        /// </summary>
        private static bool IsUnaryMinusContext(List<Token> tokens)
        {
            if (tokens.Count == 0)
            {
                return true;
            }

            Token previous = tokens[tokens.Count - 1];
            if (previous.Kind == TokenKind.Keyword)
            {
                return true;
            }

            if (previous.Kind == TokenKind.Punct && (previous.Text == "(" || previous.Text == ","))
            {
                return true;
            }

            // Operators reach the token list as one-character Identifier tokens from
            // ReadBareToken, so they are compared as Identifier text here.
            if (previous.Kind == TokenKind.Identifier && (previous.Text == "=" || previous.Text == "<" || previous.Text == ">" || previous.Text == "+" || previous.Text == "/" || previous.Text == "-"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads an integer part and an optional fraction; the dot is taken only when a digit
        /// follows it, so "1." leaves the '.' for a bare token. Exponents are not consumed: an "e"
        /// after the digits starts a new word.
        /// </summary>
        private static Token ReadNumber(string mdx, ref int i)
        {
            int start = i;
            while (i < mdx.Length && char.IsDigit(mdx[i]))
            {
                i++;
            }

            if (i < mdx.Length && mdx[i] == '.' && i + 1 < mdx.Length && char.IsDigit(mdx[i + 1]))
            {
                i++;
                while (i < mdx.Length && char.IsDigit(mdx[i]))
                {
                    i++;
                }
            }

            return new Token { Kind = TokenKind.Number, Text = mdx.Substring(start, i - start) };
        }

        /// <summary>
        /// Fallback for any character no other rule claims; it is typed Identifier, so the emitter
        /// spaces it like a word.
        /// </summary>
        private static Token ReadBareToken(string mdx, ref int i)
        {
            int start = i;
            i++;
            return new Token { Kind = TokenKind.Identifier, Text = mdx.Substring(start, 1) };
        }

        #endregion

        #region Bracket matching

        /// <summary>
        /// For each '(' or '{' finds the index of its closing token and records the pairing in both
        /// directions; tokens that are not brackets, and brackets without a partner, stay at -1.
        /// Both bracket kinds share one stack, so a closer pairs with the most recent opener of
        /// either kind. For tokens "{ ( a ) }" at indexes 0 to 4, the result is match[0]=4,
        /// match[1]=3, match[3]=1, match[4]=0.
        /// </summary>
        private static int[] BuildMatchIndex(List<Token> tokens)
        {
            int[] match = new int[tokens.Count];
            for (int n = 0; n < match.Length; n++)
            {
                match[n] = -1;
            }

            Stack<int> openParen = new Stack<int>();
            for (int idx = 0; idx < tokens.Count; idx++)
            {
                Token token = tokens[idx];
                if (token.Kind != TokenKind.Punct)
                {
                    continue;
                }

                if (token.Text == "(" || token.Text == "{")
                {
                    openParen.Push(idx);
                }
                else if ((token.Text == ")" || token.Text == "}") && openParen.Count > 0)
                {
                    int open = openParen.Pop();
                    match[open] = idx;
                    match[idx] = open;
                }
            }

            return match;
        }

        #endregion

        #region Emitter

        private enum TokenKind
        {
            Keyword,
            Identifier,
            Number,
            String,
            BlockComment,
            LineComment,
            Punct
        }

        /// <summary>
        /// Keyword is set only for Keyword tokens and is null for every other kind.
        /// </summary>
        private sealed class Token
        {
            public TokenKind Kind;
            public string Text;
            public KeywordType? Keyword;
        }

        private enum KeywordType
        {
            With,
            Select,
            From,
            Where,
            On,
            As,
            Member,
            Set,
            Measure,
            CellProperties,
            DimensionProperties,
            NonEmpty
        }

        /// <summary>
        /// The match index must be built before emitting, because the emitter's multiline decisions
        /// look ahead to each bracket's partner.
        /// </summary>
        private static string Emit(List<Token> tokens)
        {
            int[] matchIndex = BuildMatchIndex(tokens);
            Emitter emitter = new Emitter(tokens, matchIndex);
            return emitter.EmitAll();
        }

        /// <summary>
        /// Walks the tokens once and appends them to a StringBuilder, choosing line breaks,
        /// indentation and single spaces from flags that track the current clause (WITH, a
        /// definition inside it, SELECT) and the nesting of parentheses and braces. Several helpers
        /// read _index to look at the tokens around the current one, so it must always point at the
        /// token being emitted.
        /// </summary>
        private  sealed class Emitter
        {
            private readonly StringBuilder _sb = new StringBuilder();
            private readonly List<Token> _tokens;
            private readonly int[] _matchIndex;
            private int _index;
            private int _indent;
            /// <summary>
            /// True only while nothing, not even indentation, has been written since the last line
            /// break; AppendIndent clears it.
            /// </summary>
            private bool _atLineStart;
            /// <summary>
            /// Set after a word or closing bracket so the next piece of text gets one separating
            /// space; EnsureSpace consumes it.
            /// </summary>
            private bool _needsSpace;
            private bool _inSelectClause;
            private bool _inWithClause;
            private bool _inWithDefinition;
            /// <summary>
            /// Base indent of a MEMBER, SET or MEASURE definition; it is always set to 1, and AS
            /// lines and top-level commas inside the definition go one level deeper.
            /// </summary>
            private int _withDefinitionIndent;
            private int _parenDepth;
            private int _braceDepth;
            /// <summary>
            /// Requests that the next visible output start on its own line at the current indent;
            /// SELECT and multiline brackets set it, and ConsumePendingIndent satisfies it.
            /// </summary>
            private bool _pendingIndent;

            /// <summary>
            /// One frame per open parenthesis and per open brace, so each closer knows whether its
            /// group was laid out on several lines and which indent to return to.
            /// </summary>
            private readonly Stack<ParenFrame> _parenStack = new Stack<ParenFrame>();
            private readonly Stack<BraceFrame> _braceStack = new Stack<BraceFrame>();

            public Emitter(List<Token> tokens, int[] matchIndex)
            {
                _tokens = tokens;
                _matchIndex = matchIndex;
                _atLineStart = true;
            }

            public string EmitAll()
            {
                // The loop variable is the _index field, not a local, so lookahead in EmitTextCore
                // and the multiline checks see the token being emitted.
                for (_index = 0; _index < _tokens.Count; _index++)
                {
                    Token token = _tokens[_index];

                    switch (token.Kind)
                    {
                        case TokenKind.BlockComment:
                            EmitBlockComment(token);
                            break;
                        case TokenKind.LineComment:
                            EmitLineComment(token);
                            break;
                        case TokenKind.Keyword:
                            EmitKeyword(token);
                            break;
                        case TokenKind.Identifier:
                        case TokenKind.Number:
                        case TokenKind.String:
                            EmitText(token.Text);
                            break;
                        case TokenKind.Punct:
                            EmitPunct(token);
                            break;
                    }
                }

                // Removes trailing spaces and line breaks left by the last forced newline or blank
                // line.
                return _sb.ToString().TrimEnd();
            }

            /// <summary>
            /// A block comment is copied verbatim at column zero with no indentation, and blank
            /// lines are forced before and after it so it stands apart from the query text.
            /// </summary>
            private void EmitBlockComment(Token token)
            {
                EnsureBlankLine();
                NewLine(force: true);
                _sb.Append(token.Text);
                _atLineStart = false;
                _needsSpace = false;
                EnsureBlankLine();
            }

            /// <summary>
            /// A line comment is put on its own line at the current indent, and the forced line
            /// break after it is required: anything emitted on the same line would be read as part
            /// of the comment.
            /// </summary>
            private void EmitLineComment(Token token)
            {
                NewLine(force: true);
                AppendIndent();
                _sb.Append(token.Text);
                _atLineStart = false;
                _needsSpace = false;
                NewLine(force: true);
            }

            private void EmitKeyword(Token token)
            {
                switch (token.Keyword)
                {
                    case KeywordType.With:
                        // WITH always starts at column zero on a new line and opens the definition
                        // section.
                        BeginClause("WITH", newlineBefore: true);
                        _inWithClause = true;
                        _inSelectClause = false;
                        _inWithDefinition = false;
                        break;
                    case KeywordType.Select:
                        // SELECT after a WITH section is separated from the definitions by a blank
                        // line; otherwise it just starts a new line.
                        if (_inWithClause)
                        {
                            EnsureBlankLine();
                            BeginClause("SELECT", newlineBefore: false);
                        }
                        else
                        {
                            BeginClause("SELECT", newlineBefore: true);
                        }
                        _inSelectClause = true;
                        _inWithClause = false;
                        _inWithDefinition = false;
                        // Axis expressions after SELECT sit one level in, and the pending indent
                        // moves the first one onto its own line below SELECT.
                        _indent = 1;
                        _pendingIndent = true;
                        break;
                    case KeywordType.From:
                    case KeywordType.Where:
                    case KeywordType.CellProperties:
                        // These clauses start a new line at column zero and end any SELECT or WITH
                        // state, so commas and ON after them are no longer laid out as axes.
                        BeginClause(FormatKeyword(token.Keyword.Value), newlineBefore: true);
                        _inSelectClause = false;
                        _inWithClause = false;
                        _inWithDefinition = false;
                        break;
                    case KeywordType.Member:
                    case KeywordType.Set:
                    case KeywordType.Measure:
                        BeginWithDefinitionKeyword(FormatKeyword(token.Keyword.Value));
                        break;
                    case KeywordType.As:
                        if (_inWithDefinition)
                        {
                            NewLine(force: true);
                            AppendIndent(_withDefinitionIndent + 1);
                            EmitText("AS");
                            break;
                        }
                        EmitText("AS");
                        break;
                    case KeywordType.On:
                        EmitSelectAxisKeyword("ON");
                        break;
                    case KeywordType.DimensionProperties:
                        EmitSelectAxisKeyword("DIMENSION PROPERTIES");
                        break;
                    case KeywordType.NonEmpty:
                        // NON EMPTY is written with no space check before it, directly after the
                        // pending indent if one is waiting.
                        ConsumePendingIndent();
                        EmitTextCore("NON EMPTY");
                        break;
                    default:
                        EmitText(token.Text);
                        break;
                }
            }

            /// <summary>
            /// At the top level of a SELECT clause, ON or DIMENSION PROPERTIES starts its own line
            /// at the axis indent; inside brackets, or outside SELECT, it stays inline after one
            /// space. For example "SELECT {a} ON COLUMNS" becomes SELECT, then "  {a}", then "  ON
            /// COLUMNS" on three lines.
            /// </summary>
            private void EmitSelectAxisKeyword(string text)
            {
                ConsumePendingIndent();
                if (_inSelectClause && _parenDepth == 0 && _braceDepth == 0)
                {
                    NewLine(force: true);
                    AppendIndent();
                }
                else
                {
                    EnsureSpace();
                }

                EmitTextCore(text);
            }

            private void BeginClause(string keyword, bool newlineBefore = true)
            {
                if (newlineBefore)
                {
                    // Avoids a leading line break when the clause is the very first output.
                    NewLine(force: _sb.Length > 0);
                }

                _indent = 0;
                AppendIndent();
                _sb.Append(keyword);
                _atLineStart = false;
                _needsSpace = true;
            }

            private void BeginWithDefinitionKeyword(string keyword)
            {
                // Every definition starts on a fresh line at indent 1, which also sets the indent
                // that commas and AS inside it build on.
                NewLine(force: _sb.Length > 0);
                _inWithDefinition = true;
                _withDefinitionIndent = 1;
                _indent = _withDefinitionIndent;
                AppendIndent();
                _sb.Append(keyword);
                _atLineStart = false;
                _needsSpace = true;
            }

            private void EmitPunct(Token token)
            {
                switch (token.Text)
                {
                    case "(":
                        EmitOpenParen();
                        break;
                    case ")":
                        EmitCloseParen();
                        break;
                    case "{":
                        EmitOpenBrace();
                        break;
                    case "}":
                        EmitCloseBrace();
                        break;
                    // The '*' operator always gets a space on both sides.
                    case "*":
                        EnsureSpace();
                        _sb.Append('*');
                        _needsSpace = true;
                        break;
                    case ",":
                        EmitComma();
                        break;
                }
            }

            /// <summary>
            /// The group is laid out on several lines when it contains a ',' or a nested '(' before
            /// its matching ')'. Then each argument starts on its own line one level deeper and the
            /// closing paren returns to the opening level, so "CROSSJOIN(a, b)" becomes
            /// "CROSSJOIN(", "  a,", "  b", ")". A group without such tokens, or with no matching
            /// closer, stays on one line.
            /// </summary>
            private void EmitOpenParen()
            {
                ConsumePendingIndent();
                EnsureSpace();

                bool multiline = IsMultilineFunctionCall(_index);
                _parenDepth++;

                if (multiline)
                {
                    ParenFrame frame = new ParenFrame { Multiline = true, ContentIndent = _indent + 1 };
                    _parenStack.Push(frame);
                    _sb.Append('(');
                    NewLine(force: true);
                    _indent = frame.ContentIndent;
                    _atLineStart = true;
                    _needsSpace = false;
                    _pendingIndent = true;
                }
                else
                {
                    _parenStack.Push(new ParenFrame { Multiline = false });
                    _sb.Append('(');
                    _needsSpace = false;
                }
            }

            private void EmitCloseParen()
            {
                // A stray ')' with no open frame is written as is, without changing the depth.
                if (_parenStack.Count == 0)
                {
                    _sb.Append(')');
                    _needsSpace = false;
                    return;
                }

                ParenFrame frame = _parenStack.Pop();
                _parenDepth--;

                if (frame.Multiline)
                {
                    NewLine(force: true);
                    // Restores the indent that was current before the matching '(', since
                    // ContentIndent was that indent plus one.
                    _indent = frame.ContentIndent - 1;
                    AppendIndent();
                    _sb.Append(')');
                }
                else
                {
                    _sb.Append(')');
                }

                _needsSpace = true;
            }

            /// <summary>
            /// Same scheme as parentheses, but a brace set is multiline only when it has a comma at
            /// its own level; commas inside nested groups do not count.
            /// </summary>
            private void EmitOpenBrace()
            {
                ConsumePendingIndent();
                EnsureSpace();

                bool multiline = IsMultiItemBraceSet(_index);
                _braceDepth++;

                if (multiline)
                {
                    BraceFrame frame = new BraceFrame { Multiline = true, ContentIndent = _indent + 1 };
                    _braceStack.Push(frame);
                    _sb.Append('{');
                    NewLine(force: true);
                    _indent = frame.ContentIndent;
                    _atLineStart = true;
                    _needsSpace = false;
                    _pendingIndent = true;
                }
                else
                {
                    _braceStack.Push(new BraceFrame { Multiline = false });
                    _sb.Append('{');
                    _needsSpace = false;
                }
            }

            private void EmitCloseBrace()
            {
                // Depth is lowered before the stack is checked, so a stray '}' still changes it.
                _braceDepth--;
                if (_braceStack.Count > 0)
                {
                    BraceFrame frame = _braceStack.Pop();
                    if (frame.Multiline)
                    {
                        NewLine(force: true);
                        _indent = frame.ContentIndent - 1;
                        AppendIndent();
                        _sb.Append('}');
                        _needsSpace = true;
                        return;
                    }
                }

                _sb.Append('}');
                _needsSpace = true;
            }

            /// <summary>
            /// Decides what follows the comma, checking in this order: the innermost paren frame if
            /// multiline, then any open brace set, then a top-level comma inside a WITH definition,
            /// then a comma between SELECT axes. Note that an open multiline paren frame wins even
            /// when a brace set is nested inside it.
            /// </summary>
            private void EmitComma()
            {
                _sb.Append(',');

                if (_parenDepth > 0 && _parenStack.Count > 0 && _parenStack.Peek().Multiline)
                {
                    NewLine(force: true);
                    AppendIndent();
                    _needsSpace = false;
                    return;
                }

                if (_braceDepth > 0)
                {
                    if (_braceStack.Count > 0 && _braceStack.Peek().Multiline)
                    {
                        NewLine(force: true);
                        AppendIndent();
                        _needsSpace = false;
                        return;
                    }

                    // In a brace set kept on one line, items are separated by ", ".
                    _needsSpace = true;
                    return;
                }

                if (_inWithDefinition && _parenDepth == 0)
                {
                    NewLine(force: true);
                    AppendIndent(_withDefinitionIndent + 1);
                    _needsSpace = false;
                    return;
                }

                // A comma that follows an "ON axis" at top level separates two axes, so the next
                // axis starts on its own line at indent 1; other top-level commas stay inline.
                if (_inSelectClause && _parenDepth == 0 && IsSelectAxisComma(_index))
                {
                    NewLine(force: true);
                    _indent = 1;
                    AppendIndent();
                    _needsSpace = false;
                }
                else
                {
                    _needsSpace = true;
                }
            }

            /// <summary>
            /// Scans backwards from the comma, skipping tokens inside completed parentheses, and
            /// returns true if an ON keyword is met before SELECT or DIMENSION PROPERTIES. For
            /// "SELECT a ON 0, b ON 1" the comma finds ON first, so it separates axes; for
            /// "DIMENSION PROPERTIES x, y" the keyword found first is DIMENSION PROPERTIES, so the
            /// comma stays inline.
            /// </summary>
            private bool IsSelectAxisComma(int commaIndex)
            {
                if (_braceDepth > 0)
                {
                    return false;
                }

                int parenDepth = 0;
                for (int k = commaIndex - 1; k >= 0; k--)
                {
                    Token token = _tokens[k];
                    if (token.Kind == TokenKind.Punct)
                    {
                        if (token.Text == ")")
                        {
                            parenDepth++;
                            continue;
                        }

                        if (token.Text == "(")
                        {
                            parenDepth--;
                            continue;
                        }
                    }

                    if (parenDepth != 0)
                    {
                        continue;
                    }

                    if (token.Kind == TokenKind.Keyword)
                    {
                        if (token.Keyword == KeywordType.Select || token.Keyword == KeywordType.DimensionProperties)
                        {
                            return false;
                        }

                        if (token.Keyword == KeywordType.On)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            
             /// <summary>
             /// Uses the match index to bound the search to the group's own tokens; any ',' or
             /// nested '(' inside, at any depth, makes the call multiline.
             /// </summary>
             private bool IsMultilineFunctionCall(int openParenIndex)
            {
                int close = _matchIndex[openParenIndex];
                if (close < 0)
                {
                    return false;
                }

                for (int k = openParenIndex + 1; k < close; k++)
                {
                    if (_tokens[k].Kind == TokenKind.Punct && (_tokens[k].Text == "(" || _tokens[k].Text == ","))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// When a nested '(' or '{' is found, the scan jumps to its closer, so "{([A], [B])}"
            /// counts as one item and the brace stays inline; the nested paren then makes its own
            /// layout choice when it is emitted.
            /// </summary>
            private bool IsMultiItemBraceSet(int openBraceIndex)
            {
                int close = _matchIndex[openBraceIndex];
                if (close < 0)
                {
                    return false;
                }

                for (int k = openBraceIndex + 1; k < close; k++)
                {
                    if (_tokens[k].Kind != TokenKind.Punct)
                    {
                        continue;
                    }

                    if (_tokens[k].Text == ",")
                    {
                        return true;
                    }

                    if (_tokens[k].Text == "{" || _tokens[k].Text == "(")
                    {
                        int nested = _matchIndex[k];
                        if (nested > 0)
                        {
                            k = nested;
                        }
                    }
                }

                return false;
            }

            private void EmitText(string text)
            {
                ConsumePendingIndent();

                // No space is added directly after an opening brace, so "{a}" is not written as "{
                // a}".
                if (!(_braceDepth > 0 && _sb.Length > 0 && _sb[_sb.Length - 1] == '{'))
                {
                    EnsureSpace();
                }

                EmitTextCore(text);
            }

            private void EmitTextCore(string text)
            {
                _sb.Append(text);
                _atLineStart = false;
                _needsSpace = true;

                // When the next token is '(', the space is suppressed so a function name stays
                // attached to its argument list, as in "Sum(".
                if (_index + 1 < _tokens.Count && _tokens[_index + 1].Kind == TokenKind.Punct && _tokens[_index + 1].Text == "(")
                {
                    _needsSpace = false;
                }
            }

            /// <summary>
            /// If the output is mid-line (after SELECT), a line break is added first; after a
            /// multiline bracket the line break is already written, so only the indentation is
            /// added.
            /// </summary>
            private void ConsumePendingIndent()
            {
                if (!_pendingIndent)
                {
                    return;
                }

                if (!_atLineStart)
                {
                    NewLine(force: true);
                }

                AppendIndent();
                _pendingIndent = false;
            }

            private void EnsureSpace()
            {
                // At most one space is written, and never at the start of a line, so repeated
                // calls cannot stack spaces; the flag is cleared either way.
                if (_needsSpace && !_atLineStart && _sb.Length > 0 && _sb[_sb.Length - 1] != '\n')
                {
                    _sb.Append(' ');
                }

                _needsSpace = false;
            }

            /// <summary>
            /// Without force, a call at line start does nothing, which prevents empty lines; forced
            /// calls always break the line.
            /// </summary>
            private void NewLine(bool force)
            {
                if (!force && _atLineStart)
                {
                    return;
                }

                _sb.AppendLine();
                _atLineStart = true;
                _needsSpace = false;
            }

            /// <summary>
            /// Trailing spaces are removed first so the blank line has none; on an empty buffer
            /// nothing is added, so output never begins with a blank line from this method.
            /// </summary>
            private void EnsureBlankLine()
            {
                TrimTrailingWhitespaceOnCurrentLine();

                if (_sb.Length == 0)
                {
                    return;
                }

                if (!_atLineStart)
                {
                    _sb.AppendLine();
                }

                _sb.AppendLine();
                _atLineStart = true;
                _needsSpace = false;
            }

            private void TrimTrailingWhitespaceOnCurrentLine()
            {
                // At line start, nothing has been written since the break, so there is nothing to
                // trim.
                if (_atLineStart)
                {
                    return;
                }

                while (_sb.Length > 0)
                {
                    char ch = _sb[_sb.Length - 1];
                    if (ch != ' ' && ch != '\t')
                    {
                        break;
                    }

                    _sb.Length--;
                }
            }

            private void AppendIndent()
            {
                AppendIndent(_indent);
            }

            private void AppendIndent(int level)
            {
                _sb.Append(new string(' ', level * IndentSize));
                // Indentation counts as written content, so after this a non-forced NewLine will
                // still break the line.
                _atLineStart = false;
            }

            /// <summary>
            /// Returns the canonical uppercase spelling for each keyword; the default arm applies
            /// only to a value outside the listed members.
            /// </summary>
            private static string FormatKeyword(KeywordType keyword)
            {
                switch (keyword)
                {
                    case KeywordType.With:
                        return "WITH";
                    case KeywordType.Select:
                        return "SELECT";
                    case KeywordType.From:
                        return "FROM";
                    case KeywordType.Where:
                        return "WHERE";
                    case KeywordType.On:
                        return "ON";
                    case KeywordType.As:
                        return "AS";
                    case KeywordType.Member:
                        return "MEMBER";
                    case KeywordType.Set:
                        return "SET";
                    case KeywordType.Measure:
                        return "MEASURE";
                    case KeywordType.CellProperties:
                        return "CELL PROPERTIES";
                    case KeywordType.DimensionProperties:
                        return "DIMENSION PROPERTIES";
                    case KeywordType.NonEmpty:
                        return "NON EMPTY";
                    default:
                        return keyword.ToString();
                }
            }
        }

        #endregion

        /// <summary>
        /// ContentIndent matters only when Multiline is set; the closer then restores the indent to
        /// ContentIndent minus one.
        /// </summary>
        private sealed class ParenFrame
        {
            public bool Multiline;
            public int ContentIndent;
        }

        private sealed class BraceFrame
        {
            public bool Multiline;
            public int ContentIndent;
        }
    }
}
