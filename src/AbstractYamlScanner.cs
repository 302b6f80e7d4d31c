/*
 * Tokenizes YAML one token per NextToken call: the call looks at the Expect value of the current
 * ScanState and runs the matching continuation method, which reads characters from the base
 * Scanner buffer and sets exactly one Token. Each ScanState holds the expected construct, a signed
 * indent, a start location and an in-key flag. Opening a nested construct pushes the enclosing
 * state through the abstract PushState, and closing it pops that state back through
 * PopAndSetToken. At a line start, ScanIndent compares the leading spaces with the current indent
 * and emits IndentSpaces, EmptyLine or Outdent tokens. Lookahead helpers such as IsImplicitKey and
 * PeekToken read inside SaveOffset scopes, so callers find the position unchanged afterwards.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Scripting;
using System.Diagnostics;

namespace CymeDex.Yaml {
    /// <summary>
    /// Push lexer/tokenizer for YAML.
    /// WARNING:
    ///    Maintaining the Scanner state is a fragile and tricky process.
    /// NOMENCLATURE:
    ///   YAML states
    ///      Indent: Number of spaces "toward the left" for a particular level of block scalar
    ///         In the YAML specification this is often referred to as 'n'
    ///      RawIndent: An implementation detail signaling that the indent value has not yet been established for the current level
    ///   Scanner Offsets
    ///      Offset: The current scanner position in the current text buffer
    ///      CurrentIndent: The Column position of the current scanner position in the current text buffer.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class AbstractYamlScanner : Scanner {
        // Debugging
        public static readonly TraceSwitch TraceTokens = new TraceSwitch("YamlScanner.TraceTokens", "Trace YAML scanner raw tokens", "Warning");
        public static readonly TraceSwitch TraceStateChanges = new TraceSwitch("YamlScanner.TraceStateChanges", "Trace YAML scanner state changes", "Warning");

        /// <summary>
        /// Stop sets for AdvanceTo and SkipPlain, one per scalar style; each includes '\0' so a
        /// scan also halts at the end of the buffer, and the flow set adds the flow indicators so a
        /// plain scalar inside brackets or braces ends before them.
        /// </summary>
        private static readonly char[] SingleQuoteBreakCharacters = new char[] { '\'', '\r', '\n', '\0' };
        private static readonly char[] DoubleQuoteBreakCharacters = new char[] { '"', '\\', '\r', '\n', '\0' };
        private static readonly char[] BlockPlainBreakCharacters = new char[] { '#', ':', '\t', '\r', '\n', '\0' };
        private static readonly char[] FlowPlainBreakCharacters = new char[] { ',', '[', ']', '{', '}', '#', ':', '\t', '\r', '\n', '\0' };

        // Context
        private const int SimpleKeyLengthLimit = 1000;
        /// <summary>
        /// Set only by SeekState; when true, end of input yields EndOfStream instead of popping
        /// open states with Outdent tokens (see ScanIndent and ScanCommentOrBreak).
        /// </summary>
        private bool _incrementalMode;
        /// <summary>
        /// Block scalar chomping indicator: ' ' when none was given, otherwise '+' or '-'; reset
        /// and filled by BlockScalarBegin through ScanChomping.
        /// </summary>
        private char _chomping;

        /// <summary>
        /// The state stack is stored by the derived class; StateDepth counts pushed states, and a
        /// depth of 0 means only the current State is open.
        /// </summary>
        protected abstract int StateDepth { get; }
        protected abstract void PushState(ScanState state);
        protected abstract ScanState PopState();
        protected ScanState State { get; set; }
        /// <summary>
        /// ScanState is immutable, so setting InKey replaces the current State with a copy that
        /// differs only in the flag; states already pushed on the stack keep their own flag.
        /// </summary>
        public bool InKey { get { return State.InKey; } private set { State = new ScanState(State.Expect, State.RawIndent, State.StartLocation, value); } }
        public bool InQuotes { get { return State.InQuotes; } }
        public bool IsIndentPending { get { return State.IsIndentPending; } }
        /// <summary>
        /// Decoded indent of the current state: for a pending indent this is the value under the
        /// bitwise complement encoding, not the raw field.
        /// </summary>
        protected int MinimumIndent { get { return State.Indent; } }

        /// <summary>
        /// Starts at the Document level with raw indent -1, which ScanState reads as a pending
        /// indent of 0.
        /// </summary>
        internal AbstractYamlScanner() {
            State = ScanState.Default;
        }


        /// <summary>
        /// Loads the text at the given location and switches to incremental mode; both token fields
        /// are set to Newline so the first ScanIndent treats the position like a line start. State
        /// is left as it is, and the location is returned unchanged.
        /// </summary>
        protected SourceLocation SeekState(SourceLocation location, string text) {
            FillBuffer(text, location);
            _incrementalMode = true;
            _token = Token.Newline;
            _lastToken = Token.Newline;
            return location;
        }

        private Token _token = Token.Newline;
        public Token Token {
            get { return _token; }
        }

        /// <summary>
        /// The chomping indicator of the most recent block scalar header; ' ' means the header had
        /// none.
        /// </summary>
        public char Chomping {
            get { return _chomping; }
        }

        #region Indentation

        /// <summary>
        /// Look for leading spaces
        /// </summary>
        private bool ScanIndent() {
            // End of input pops one open state per call with Outdent until the stack is empty,
            // then reports EndOfStream; in incremental mode it reports EndOfStream at once.
            // Returns false when no indentation token applies, so the caller goes on with content
            // scanning.
            if (Peek() == 0) {
                if (!_incrementalMode && StateDepth > 0)
                    return PopAndSetToken(Token.Outdent);
                return SetToken(Token.EndOfStream);
            }
            if (ScanEOL()) return true;

            // The previous token decides whether this is the start of a line (Newline, Outdent,
            // PlainEnd) or follows an IndentSpaces token whose indent is still pending.
            Token lastToken = _lastToken;
            switch (lastToken) {
                case Token.IndentSpaces:
                    // For a pending BlockNode, extra spaces count as indentation only if a list
                    // indicator, an implicit key or '?' follows; otherwise they are backed up and
                    // scanned as content.
                    if (IsIndentPending) {
                        if (State.Expect == YamlExpect.BlockNode) {
                            int indent = SkipSpaces();
                            if (indent > 0) {
                                if (IsListIndicator() || IsImplicitKey(BlockPlainBreakCharacters) || Peek() == '?') {
                                    return SetToken(Token.IndentSpaces);
                                }
                                Backup(indent);
                            }
                        }
                    }
                    break;

                case Token.PlainEnd:
                case Token.Newline:
                case Token.Outdent:
                    // Work happens only at column 0, so the spaces skipped next are the line's
                    // whole indentation; document indicators are recognised only when no spaces
                    // came first.
                    if (CurrentIndent == 0) {       // Document Indicator check
                        int indent = SkipSpaces();
                        if (indent == 0 && ScanDocumentIndicators()) return true;
                        char ch = Peek();

                        // In a literal or folded scalar a blank line becomes EmptyLine, not a
                        // Newline, so blank lines inside the scalar stay countable.
                        if (State.Expect == YamlExpect.Literal || State.Expect == YamlExpect.FoldedText) {
                            // Only State.Indent spaces form the indent token; the rest are
                            // content. Example: indent 2 and five spaces backs up 3, so
                            // IndentSpaces covers 2 and three spaces start the text.
                            if (!State.IsIndentPending && indent > State.Indent) {
                                Backup(indent - State.Indent);
                                return SetToken(Token.IndentSpaces);
                            }
                            if (IsBreak(ch)) {
                                return SetToken(Token.EmptyLine);
                            }
                        } else {
                            // Outside block scalars, blank and comment-only lines are consumed
                            // whole, whatever their indentation, before any outdent check.
                            if (IsBreak(ch) || IsComment(ch))
                                return ScanCommentOrBreak();
                        }

                        // Negative means the line is less indented than the current level, zero
                        // means it matches, and positive means it is deeper.
                        int adjustment = indent - State.Indent;
                        if (adjustment < 0) {           // Lost indent
                            // Tabs cannot stand for indentation: the whole run of tabs is consumed
                            // and reported as YA104 with an Unexpected token.
                            if (ch == '\t') {
                                while (Peek() == '\t') Read();
                                AddError("YA104");
                                return SetToken(Token.Unexpected);
                            }
                            // All spaces are backed up before popping, so the Outdent token is
                            // empty and the next call rescans the same line against the parent
                            // state's indent, possibly popping again.
                            Backup(indent);
                            return PopAndSetToken(Token.Outdent);
                        }

                        // Only the excess is returned to the input, so the IndentSpaces token
                        // below covers exactly State.Indent spaces.
                        if (adjustment > 0) {           // More indent than current
                            Backup(adjustment);
                        }
                        // At indent 0 nothing is emitted and false is returned; any spaces backed
                        // up above are handled by the content scanners.
                        if (State.Indent > 0) {
                            return SetToken(Token.IndentSpaces);
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// A tab counts as a comment start only when spaces or tabs after it lead to '#' or a line
        /// break; the lookahead runs inside SaveOffset, so nothing is consumed.
        /// </summary>
        private bool IsComment(char ch) {
            if (ch == '#')
                return true;
            if (ch == '\t') {
                using (SaveOffset()) {
                    ReadSpacesAndTabs();
                    if (Read('#') || IsBreak(Peek())) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Spaces and tabs are consumed and the token is restarted after them, so a following
        /// comment or break token does not include them. On false the whitespace stays consumed and
        /// the token is closed empty.
        /// </summary>
        private bool ScanSeparation() {
            if (ReadSpacesAndTabs() > 0) {
                EndToken();
                BeginScan();
            }

            if (ScanCommentOrBreak()) return true;
            EndToken();
            return false;
        }
        #endregion

        #region Indicators
        /// <summary>
        /// Returns a signed indent +n.  Increments the level of subsequent nested blocks.
        /// </summary>
        private static short MoreIndented(int indent) {
            // Encodes "one deeper and still pending" as a negative value decoded by
            // ScanState.Indent. Example: indent 2 gives ~3 = -4, read back as pending indent 3.
            // Negative input stays negative: -1 is kept, and any other value moves one step
            // further down.
            if (indent < 0) {
                if (indent == -1)
                    return (short)indent;
                else
                    return (short)(indent - 1);
            } else
                return (short)(~(indent + 1));
        }

        /// <summary>
        /// Only in block context: '-' followed by white space, checked inside a SaveOffset scope so
        /// the '-' is still unread afterwards.
        /// </summary>
        private bool IsListIndicator() {
            if (State.IsBlockContext) {
                using (SaveOffset()) {
                    return Read('-') && IsWhiteSpace(Read());
                }
            }
            return false;
        }

        /// <summary>
        /// True if the text matches here and is followed by white space or a quote; the check reads
        /// inside a SaveOffset scope, so nothing is consumed.
        /// </summary>
        private bool PeekToken(string token) {
            using (var transaction = SaveOffset()) {
                if (!Read(token)) return false;
                char ch = Peek();
                if (!IsWhiteSpace(ch) && ch != '\'' && ch != '"')
                    return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Resetting the current token to Newline means the next NextToken call sees Newline as the
        /// last token, which starts ScanIndent's column 0 handling.
        /// </summary>
        protected override void OnLineStart() {
            _token = Token.Newline;
            base.OnLineStart();
        }

        #region Debug

        /// <summary>
        /// Writes trace text with each ordinary space replaced by U+2007 (figure space).
        /// </summary>
        protected static void TraceLine(string msg) {
            Trace.WriteLine(msg.Replace(' ', '\u2007'));
        }

        private void TraceState(string action) {
            TraceLine(
                String.Format(CultureInfo.InvariantCulture, "  {0,-3}\t{1}: {2}", TokenStart.Column, action, State)
            );
        }

        /// <summary>
        /// The column is the token start column, and the text passes through Utility.DebugDisplay.
        /// </summary>
        private void TraceToken(string prefix, Token token) {
            TraceLine(
                String.Format(CultureInfo.InvariantCulture, "  {4,-3}\tReturn: {3}\t{0}\t{1,-16}\t{2}",
                    prefix, token, Utility.DebugDisplay(TokenText), State, TokenStart.Column)
            );
        }
        #endregion

        /// <summary>
        /// Entry point, one token per call. The previous token is kept in _lastToken, which many
        /// continuation methods read to choose their branch; NoOp is a sentinel that the
        /// continuation must replace.
        /// </summary>
        public Token NextToken() {
            _lastToken = _token;

            _token = Token.NoOp;
            BeginScan();
            // Every continuation is expected to return true after setting a token; a false result
            // means no branch applied, and that is treated as a scanner failure.
            if (!ContinueScanning()) throw new InvalidOperationException("ContinueScanning failed to produce a token");
            Debug.Assert(_token != Token.NoOp);
            Debug.Assert(TokenText.Length > -1);   // Insert and tokens lacking text produce a zero length (vice null) token
            return _token;
        }
        private Token _lastToken = Token.Newline;

        #region Token Readers
        /// <summary>
        /// Handles "---" and "..." at column 0 when followed by white space. While states are
        /// stacked, each call pops one level with an empty Outdent; once the stack is empty, the
        /// state becomes Document and the indicator itself is read as DirectivesEnd or DocumentEnd.
        /// </summary>
        private bool ScanDocumentIndicators() {
            if (IsEndHeaders() || IsEndDocument()) {
                // If the indicator line parses as an implicit key, the whole line is consumed as
                // one indicator token and reported as YA302.
                if (IsImplicitKey(BlockPlainBreakCharacters)) {
                    char ch = Peek();
                    ReadLine();
                    SetToken(ch == '-' ? Token.DirectivesEnd : Token.DocumentEnd);
                    AddError("YA302", TokenText);
                }
                if (StateDepth > 0)
                    return PopAndSetToken(Token.Outdent);

                // Document never pushes (see Expect), so this replaces the current state rather
                // than nesting inside it.
                Expect(YamlExpect.Document);
                if (Read("---")) {
                    return SetToken(Token.DirectivesEnd);
                }
                if (IsEndDocument()) {
                    Read("...");
                    if (!State.IsBlockContext)
                        return ScanUnexpected();
                    return SetToken(Token.DocumentEnd);
                }
            }
            return false;
        }

        private bool IsEndHeaders() {
            using (SaveOffset()) {
                return Read("---") && IsWhiteSpace(Read());
            }
        }

        private bool IsEndDocument() {
            using (SaveOffset()) {
                return Read("...") && IsWhiteSpace(Read());
            }
        }

        /// <summary>
        /// EndToken fixes the token end at the current offset. Key tokens set InKey and a value
        /// indicator clears it; the flag lives in the current State, so it is discarded when that
        /// state is popped.
        /// </summary>
        private bool SetToken(Token token) {
            EndToken();

            switch (token) {
                case Token.ImplicitKey:
                case Token.BlockKeyIndicator:
                case Token.FlowKeyIndicator:
                    InKey = true;
                    break;
                case Token.ValueIndicator:
                    InKey = false;
                    break;
            }
            if (TraceTokens.TraceInfo) {
                // "Change" marks a call that replaces a token already set during the same
                // NextToken call.
                if (_token == Token.NoOp || _token == token)
                    TraceToken("", token);
                else
                    TraceToken("Change", token);
            }
            _token = token;
            return true;
        }
        #endregion

        #region ContinueScanning

        /// <summary>
        /// At document level: indentation, comments and breaks come first, then control characters
        /// and directives. Any other content switches to Nothing and opens the root block node.
        /// </summary>
        private bool DocumentContinue() {
            if (ScanIndent() || ScanCommentOrBreak())
                return true;

            char ch = Peek();

            if (Char.IsControl(ch)) {
                Read();
                return SetToken(Token.Unexpected);
            }

            if (ch == '%') {
                ReadLine();
                return SetToken(Token.Directive);
            }
            // Nothing replaces Document without a push; BlockNodeBegin then pushes that Nothing
            // state under the root node, so once the root's states pop, any further content
            // reaches NothingContinue.
            Expect(YamlExpect.Nothing);
            BlockNodeBegin();

            return true;
        }

        /// <summary>
        /// After the root node ends, only indentation, separation, comments and breaks are
        /// accepted; any other text consumes the rest of the line and is reported as YA116.
        /// </summary>
        private bool NothingContinue() {
            if (ScanIndent() || ScanSeparation() || ScanCommentOrBreak()) return true;
            ReadLine();
            AddError("YA116");
            return SetToken(Token.Unexpected);
        }

        /// <summary>
        /// Sends each call to the continuation for the current state's Expect value; FlowSeq and
        /// FlowMap share one handler.
        /// </summary>
        [DebuggerStepThrough]
        private bool ContinueScanning() {
            ScanState state = State;
            switch (state.Expect) {
                case YamlExpect.Document: return DocumentContinue();
                case YamlExpect.BlockNode: return BlockNodeContinue();

                case YamlExpect.FlowNode: return FlowNodeContinue();

                case YamlExpect.FlowSeq: return FlowCollectionContinue();
                case YamlExpect.FlowMap: return FlowCollectionContinue();
                case YamlExpect.SingleQuoted: return SingleQuotedContinue();
                case YamlExpect.SinglePrime: return SinglePrime();
                case YamlExpect.DoubleQuoted: return DoubleQuotedContinue();
                case YamlExpect.DoublePrime: return DoublePrime();
                case YamlExpect.DoubleEscapedLineBreak: return DoubleEscapedLineBreakContinue();

                case YamlExpect.FlowPlain: return FlowPlainContinue();
                case YamlExpect.BlockPlain: return BlockPlainContinue();
                case YamlExpect.FoldedText: return FoldedContinue();
                case YamlExpect.Literal: return LiteralContinue();

                case YamlExpect.BlockMap: return BlockMappingContinue();
                case YamlExpect.BlockSeq: return ListContinue();

                case YamlExpect.Nothing: return NothingContinue();

                default:
                    throw new NotImplementedException(String.Format(CultureInfo.InvariantCulture, "Unexpected style {0}", State.Expect));
            }
        }
        #endregion

        #region State Control
        /// <summary>
        /// What the scanner expects next; each value selects a continuation method in
        /// ContinueScanning.
        /// </summary>
        protected enum YamlExpect { Document, BlockNode, BlockSeq, BlockMap, FlowNode, FlowSeq, FlowMap, SingleQuoted, DoubleQuoted, FlowPlain, BlockPlain, Literal, FoldedText, DoublePrime, SinglePrime, DoubleEscapedLineBreak, Nothing }

        /// <summary>
        /// Immutable value for one nesting level; the scanner changes state by building a new
        /// instance, and pushes or pops whole instances on the stack.
        /// </summary>
        protected struct ScanState : IEquatable<ScanState> {
            private const string _indentNotEstablished = "Current indent not established";

            public YamlExpect Expect { get; private set; }
            /// <summary>
            /// Signed indent: values of 0 or more are established indents, and values of -1 or less
            /// mean pending, with the intended indent stored as the bitwise complement.
            /// </summary>
            private short _indent;
            private SourceLocation _startLocation;
            public bool InKey { get; private set; }

            internal ScanState(YamlExpect expect, short indent, SourceLocation location, bool inKey)
                : this() {
                Expect = expect;
                _indent = indent;
                _startLocation = location;
                InKey = inKey;
            }
            public bool IsIndentPending { get { return _indent <= -1; } }

            /// <summary>
            /// Decodes the pending encoding. Example: a raw value of -4 is pending, and ~(-4) = 3
            /// is returned.
            /// </summary>
            public short Indent { get { return (short)(IsIndentPending ? ~_indent : _indent); } }

            public bool InQuotes {
                get {
                    switch (Expect) {
                        case YamlExpect.SingleQuoted:
                        case YamlExpect.DoubleQuoted:
                        case YamlExpect.DoublePrime:
                        case YamlExpect.SinglePrime:
                        case YamlExpect.DoubleEscapedLineBreak:
                            return true;
                    }
                    return false;
                }
            }

            internal short RawIndent { get { return _indent; } }
            public SourceLocation StartLocation { get { return _startLocation; } }

            /// <summary>
            /// Document, block collections, block nodes and block plain scalars count as block
            /// context; IsListIndicator and IsValidIndicator depend on it.
            /// </summary>
            internal bool IsBlockContext {
                get {
                    switch (Expect) {
                        case YamlExpect.Document:
                        case YamlExpect.BlockNode:
                        case YamlExpect.BlockSeq:
                        case YamlExpect.BlockMap:
                        case YamlExpect.BlockPlain:
                            return true;
                    }
                    return false;
                }
            }

            internal bool IsPlainContext {
                get {
                    switch (Expect) {
                        case YamlExpect.FlowPlain:
                        case YamlExpect.BlockPlain:
                            return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Equality compares the raw indent, Expect and InKey; StartLocation is ignored.
            /// </summary>
            public override bool Equals(object obj) {
                if (obj is ScanState) return (ScanState)obj == this;
                return false;
            }
            public override int GetHashCode() {
                // Equal states have equal raw indents and therefore equal decoded indents, so the
                // hash agrees with the equality operator.
                return Indent.GetHashCode() ^ Expect.GetHashCode() ^ (InKey ? 0x280000 : 0);
            }
            public static bool operator ==(ScanState one, ScanState other) {
                return one._indent == other._indent && one.Expect == other.Expect && one.InKey == other.InKey;
            }
            public static bool operator !=(ScanState one, ScanState other) {
                return !(one == other);
            }
            public bool Equals(ScanState other) {
                return this == other;
            }
            /// <summary>
            /// A trailing "+" marks an indent that is still pending.
            /// </summary>
            public override string ToString() {
                return String.Format(CultureInfo.InvariantCulture, "{0} \t{1}{2}", Expect, Indent, IsIndentPending ? "+" : " ");
            }
            /// <summary>
            /// Document level, raw indent -1 (pending indent 0), no location and not in a key.
            /// </summary>
            public static readonly ScanState Default = new ScanState(YamlExpect.Document, -1, SourceLocation.MinValue, false);
        }

        /// <summary>
        /// Replaces the raw indent of the current state, typically with an established value once
        /// the first content line fixes it; the start location moves to the current token start. It
        /// only traces a warning if the new indent is smaller.
        /// </summary>
        private void SetIndent(int indent) {
            int lowLevelIndent = indent >= 0 ? indent : ~indent;
            if (TraceStateChanges.TraceWarning && State.Indent > lowLevelIndent)
                TraceLine("Warning: incorrect indent in SetIndent()");
            State = new ScanState(State.Expect, (short)indent, TokenStart, InKey);
            if (TraceStateChanges.TraceInfo) {
                TraceState("Indent");
            }
        }

        /// <summary>
        /// Keeps the raw indent, so a pending indent stays pending in the new state.
        /// </summary>
        private void Expect(YamlExpect expect) {
            Expect(expect, State.RawIndent);
        }

        /// <summary>
        /// Uses the decoded indent, so a pending indent becomes established for the new state.
        /// </summary>
        private void ExpectFlow(YamlExpect expect) {
            Expect(expect, State.Indent);
        }

        /// <summary>
        /// The new state's indent is pending and one deeper than the current level (see
        /// MoreIndented).
        /// </summary>
        private void ExpectIndent(YamlExpect expect) {
            Expect(expect, MoreIndented(State.Indent));
        }

        /// <summary>
        /// Document and Nothing replace the current state without pushing. BlockNode and FlowNode
        /// are placeholders that are also replaced rather than stacked, so when the construct they
        /// turn into pops, control returns to whatever lies under the placeholder.
        /// </summary>
        private void Expect(YamlExpect expect, short indent) {
            switch (expect) {
                case YamlExpect.Document:
                case YamlExpect.Nothing:
                    /* Document cannot be nested */
                    break;
                default:
                    if (State.Expect != YamlExpect.BlockNode && State.Expect != YamlExpect.FlowNode) {
                        PushState(State);
                        if (TraceStateChanges.TraceInfo) {
                            TraceState(String.Format(CultureInfo.InvariantCulture, "Psh({0})", StateDepth - 1));
                        }
                    }
                    break;
            }
            // The new state takes the current token start as its location and carries over the
            // current InKey flag.
            State = new ScanState(expect, indent, TokenStart, InKey);
            if (TraceStateChanges.TraceInfo) {
                TraceState("Expect");
            }
        }

        /// <summary>
        /// Sets the token, then restores the enclosing state. With an empty stack it traces a
        /// warning, consumes a line break if one is next, and reports InconsistentIndent in place
        /// of any token ScanEOL set.
        /// </summary>
        private bool PopAndSetToken(Token token) {
            if (StateDepth > 0) {
                SetToken(token);
                State = PopState();
                if (TraceStateChanges.TraceInfo) {
                    TraceState(String.Format(CultureInfo.InvariantCulture, "Pop({0})", StateDepth));
                }
                return true;
            }
            if (TraceStateChanges.TraceWarning) TraceLine("Warning: Attempted to pop empty state stack");
            ScanEOL();
            return SetToken(Token.InconsistentIndent);
        }
        #endregion

        #region TokenRules

        /// <summary>
        /// Basis for BlockMapping and BlockSequence
        /// </summary>
        private bool BlockNodeBegin() {
            // A push happens only if the current state is not already a placeholder; separation,
            // comments and breaks right after the open are returned as their own tokens.
            Expect(YamlExpect.BlockNode);

            if (ScanSeparation())
                return true;
            return BlockNodeContinue();
        }

        /// <summary>
        /// Decides what a block node turns into from its first significant character: sequence,
        /// mapping, block scalar, property, alias, flow collection, quoted scalar or plain scalar.
        /// </summary>
        private bool BlockNodeContinue() {

            if (ScanIndent() || ScanSeparation() || ScanCommentOrBreak()) return true;
            char ch = Peek();
            switch (ch) {
                // End of buffer closes the node with an empty Outdent.
                case '\0':
                    return PopAndSetToken(Token.Outdent);
                case '-':
                    // The "-" character is not an indicator when followed by additional characters
                    // We also allow TAB characters because any valid YAML content must
                    // be non-whitespace anyway. That is, the TAB itself will form the
                    // Start of a valid sequence later.
                    if (IsListIndicator()) return ListBegin();
                    break;
                // A ':' indicator with no key text opens a mapping whose first key is empty.
                case ':':
                    if (IsValidIndicator()) {
                        Read();
                        return BlockMappingBegin();
                    }
                    break;
                // A property such as a tag or anchor that starts an implicit key line belongs to
                // the key, so the mapping opens first and the property is scanned afterwards.
                case '!':
                    if (IsImplicitKey(BlockPlainBreakCharacters))       // A nameless key is still a key
                        return BlockMappingBegin();
                    ScanTag();
                    return SetToken(Token.Tag);
                case '&':
                    if (IsImplicitKey(BlockPlainBreakCharacters))       // A nameless key is still a key
                        return BlockMappingBegin();

                    FinishAnchorName();
                    return SetToken(Token.Anchor);
                // '?' opens a mapping with an explicit key; '>' and '|' start block scalars.
                case '?':
                    return BlockMappingBegin();
                case '>':
                case '|':
                    return BlockScalarBegin();
            }

            // Example: for "key: value", the lookahead finds ':' after plain text, so a BlockMap
            // opens before anything is consumed.
            if (IsImplicitKey(BlockPlainBreakCharacters))       // The last thing we read was the node content
                return BlockMappingBegin();
            return CommonNodeContinue();
        }

        /// <summary>
        /// The implicit key check uses the flow stop set. An ImplicitKey token consumes nothing and
        /// sets InKey, so the key text that follows is scanned while InKey is true.
        /// </summary>
        private bool ScanProperty() {
            if (IsImplicitKey(FlowPlainBreakCharacters)) return SetToken(Token.ImplicitKey);

            switch (Peek()) {
                case '!':
                    return ScanTag();

                case '&':
                    FinishAnchorName();
                    return SetToken(Token.Anchor);
            }
            return false;
        }

        /// <summary>
        /// Reads the leading '!'; "!&lt;...&gt;" is a verbatim tag read with URI characters and
        /// reported as YA121 without a closing '&gt;', and otherwise tag characters are read.
        /// </summary>
        protected bool ScanTag() {
            Read();
            if (Match('<')) {
                FinishUriChars();
                if (!Match('>')) AddError("YA121");
            } else {
                FinishTagChars();
            }
            return SetToken(Token.Tag);
        }

        /// <summary>
        /// Anchor and alias names end at white space, flow indicators, '\0' or any control
        /// character.
        /// </summary>
        private static bool IsAnchorChar(char ch) {
            switch (ch) {
            case '\0':
            case ' ':
            case '\t':
            case '[':
            case ']':
            case '{':
            case '}':
            case ',':
                return false;
            }
            return !Char.IsControl(ch);
        }

        /// <summary>
        /// The first Read consumes the '&amp;' or '*' indicator, and the name follows.
        /// </summary>
        protected void FinishAnchorName() {
            Read();
            while (IsAnchorChar(Peek())) {
                Read();
            }
            EndToken();
        }

        private static bool IsHexDigit(char c) {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static bool IsWordChar(char c) {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c == '-');
        }

        /// <summary>
        /// Each loop pass reads one character; the first character that is not allowed ends the
        /// loop and is then returned to the input by Backup(1).
        /// </summary>
        protected void FinishUriChars() {
            while (true) {
                char c = Read();
                if (IsWordChar(c))
                    continue;

                switch (c) {
                    case '#': 
                    case ';':
                    case '/':
                    case '?':
                    case ':':
                    case '@':
                    case '&':                    
                    case '=':
                    case '+':
                    case '$':
                    case ',':                    
                    case '_':
                    case '.':
                    case '!':
                    case '~':
                    case '*':
                    case '\'':
                    case '(':
                    case ')':
                    case '[':
                    case ']':
                    continue;
                // A percent escape continues only when two hex digits follow.
                case '%':
                        if (!IsHexDigit(Read()) || !IsHexDigit(Read())) break;
                        continue;
                }
                break;
            }
            Backup(1);
            EndToken();
        }

        private static bool IsTagChar(char c) {
            if (IsWordChar(c)) return true;
            switch (c) {
            case ';':
            case '/':
            case '?':
            case ':':
            case '@':
            case '&':
            case '=':
            case '+':
            case '$':
            case '_':
            case '.':
            case '!':
            case '~':
            case '*':
            case '\'':
            case '(':
            case ')':
            case '%':
            case '#':
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike FinishUriChars, this peeks before each read, so no backup is needed.
        /// </summary>
        protected void FinishTagChars() {
            while (IsTagChar(Peek())) {
                Read();
            }
            EndToken();
        }

        /// <summary>
        /// The sequence state records the column of its '-' as its indent, and its first entry is
        /// pushed as a BlockNode one level deeper with that indent still pending.
        /// </summary>
        private bool ListBegin() {
            Expect(YamlExpect.BlockSeq, CurrentIndent);
            Read();
            ExpectIndent(YamlExpect.BlockNode);
            return SetToken(Token.BlockSeqBegin);
        }

        /// <summary>
        /// Each further entry must start exactly at the sequence's column (TokenStart.Column is
        /// State.Indent + 1); a misaligned line is consumed whole as InconsistentIndent.
        /// </summary>
        private bool ListContinue() {
            if (ScanIndent() || ScanSeparation() || ScanCommentOrBreak())
                return true;

            if (State.Indent + 1 != TokenStart.Column) {
                ReadLine();
                return SetToken(Token.InconsistentIndent);
            }

            if (Peek() == '-' && IsListIndicator()) {
                Read();
                ExpectIndent(YamlExpect.BlockNode);
                return SetToken(Token.BlockSeqNext);
            }

            // Content at the right column that is not '-' ends the sequence with an empty Outdent,
            // and the parent state rescans it.
            return PopAndSetToken(Token.Outdent);
        }

        /// <summary>
        /// Consumes one character and reports it through YA101 as Unexpected.
        /// </summary>
        private bool ScanUnexpected() {
            AddError("YA101", Utility.DisplayChar(Read()));
            return SetToken(Token.Unexpected);
        }

        /// <summary>
        /// Consumes nothing. For "key: value" the calls then give ImplicitKey, PlainScalar,
        /// TextContent "key", PlainEnd (a ':' while InKey), ValueIndicator (clears InKey), then a
        /// new nested BlockNode for the value.
        /// </summary>
        private bool BlockMappingBegin() {
            Expect(YamlExpect.BlockMap, CurrentIndent);
            return SetToken(Token.BlockMappingBegin);
        }

        private bool BlockMappingContinue() {
            if (ScanIndent()) return true;
            // Separation is skipped right after an Outdent, so spaces left by ScanIndent reach the
            // ' ' case below.
            if (_lastToken != Token.Outdent && ScanSeparation()) return true;

            switch (Peek()) {
                // Spaces still here mean the line's indentation matches neither this mapping nor
                // an enclosing level.
                case ' ':
                    ScanSeparation();
                    return SetToken(Token.InconsistentIndent);
                case '?':
                    Read();

                    // An explicit key '?' must sit exactly at the mapping's column; otherwise the
                    // line is consumed and YA118 is reported with the expected indent and the
                    // column found.
                    if (State.Indent + 1 != TokenStart.Column) {
                        ReadLine();
                        AddError("YA118", State.Indent, TokenStart.Column);
                        return SetToken(Token.Unexpected);
                    }
                    SetToken(Token.BlockKeyIndicator);
                    ExpectIndent(YamlExpect.BlockNode);
                    return true;
                // The value node is pushed one level deeper with a pending indent, so its indent
                // is fixed by where its content appears.
                case ':':
                    if (IsValidIndicator()) {
                        Read();
                        SetToken(Token.ValueIndicator);
                        ExpectIndent(YamlExpect.BlockNode);
                        return true;
                    }
                    break;
                // A '-' list at the mapping's own column is accepted as that key's value.
                case '-':
                    if (IsListIndicator()) {
                        if (TraceTokens.TraceInfo) TraceLine("Note: special case sequence considered embedded in mapping");
                        return ListBegin();
                    }
                    break;
            }
            // Anything else starts the next key; BlockNodeBegin pushes this mapping under a new
            // BlockNode.
            if (ScanProperty()) return true;
            return BlockNodeBegin();
        }

        #region Block Scalar

        /// <summary>
        /// Chomping and indentation indicators may come in either order; the second ScanChomping
        /// call does nothing once an indicator was found. The scalar token is set before the push,
        /// so the new state starts at the header.
        /// </summary>
        private bool BlockScalarBegin() {
            char ch = Read();
            _chomping = ' ';
            ScanChomping();
            // With a digit the indent is established. Without one MoreIndented returns -2 or less,
            // which Math.Max clamps to -1: pending, decoded as 0, and later fixed by the first
            // content line.
            short indent = Math.Max((short)-1, ScanIndentationIndicator());
            ScanChomping();
            // Consumes the rest of the header line, stopping before a comment so the first
            // continuation call can return it as a Comment token.
            AdvanceToCommentOrEnd();
            switch (ch) {
            case '|':
                SetToken(Token.Literal);
                Expect(YamlExpect.Literal, indent);
                break;
            case '>':
                SetToken(Token.Folded);
                Expect(YamlExpect.FoldedText, indent);
                break;
            }
            return true;
        }

        /// <summary>
        /// Example: at indent 2 the indicator '2' gives 2 + 2 - 1 = 3.
        /// </summary>
        private short ScanIndentationIndicator() {
            char ch = Peek();
            int defIndentation = State.Indent;
            if (ch >= '1' && ch <= '9') {
                return (short)(Read() - '0' + defIndentation - 1);
            } else {
                return MoreIndented(defIndentation);
            }
        }

        /// <summary>
        /// Only the first '+' or '-' is recorded; the result reports whether this call found one.
        /// </summary>
        private bool ScanChomping() {
            if (_chomping == ' ') {
                if (Read('+')) _chomping = '+';
                else if (Read('-')) _chomping = '-';
                return _chomping != ' ';
            }
            return false;
        }
        /// <summary>
        /// A comment on the header line is scanned once, right after the Folded token. While the
        /// indent is pending, the first content line's leading spaces become IndentSpaces and fix
        /// the indent at the column where they end.
        /// </summary>
        private bool FoldedContinue() {
            if (_lastToken == Token.Folded && Peek() == '#')
                return ScanCommentOrBreak();
            if (ScanIndent())
                return true;

            if (State.IsIndentPending) {
                SkipSpaces();
                SetToken(Token.IndentSpaces);
                SetIndent(TokenSpan.End.Column - 1);
                return true;
            }

            // Lines that start with extra white space after the indent come back as
            // LeadingWhiteSpace before their text; every other character starts a TextContent
            // token running to the end of the line.
            switch (Read()) {
                case '\t':
                case ' ':
                SkipSpacesAndTabs();
                return SetToken(Token.LeadingWhiteSpace);
            }
            ReadLine();
            return SetToken(Token.TextContent);
        }

        /// <summary>
        /// Same indent setup as FoldedContinue, but every line after the indent is returned whole
        /// as TextContent, leading white space included.
        /// </summary>
        private bool LiteralContinue() {
            if (_lastToken == Token.Literal && Peek() == '#')
                return ScanCommentOrBreak();

            if (ScanIndent())
                return true;

            if (State.IsIndentPending) {
                SkipSpaces();
                SetToken(Token.IndentSpaces);
                SetIndent(TokenSpan.End.Column - 1);
                return true;
            }

            ReadLine();
            return SetToken(Token.TextContent);
        }
        #endregion

        private bool FlowNodeContinue() {
            return CommonNodeContinue();
        }

        /// <summary>
        /// Shared by block and flow nodes, after indentation, separation and comments have been
        /// handled and properties tried.
        /// </summary>
        private bool CommonNodeContinue() {
            if (ScanIndent() || ScanSeparation() || ScanCommentOrBreak()) return true;
            if (ScanProperty()) return true;

            switch (Peek()) {
                // An alias is a complete node, so a placeholder node is closed at once by popping;
                // in other states the Alias token is just returned.
                case '*':
                    FinishAnchorName();
                    if (State.Expect == YamlExpect.BlockNode || State.Expect == YamlExpect.FlowNode)
                        return PopAndSetToken(Token.Alias);
                    return SetToken(Token.Alias);
                // Brackets, braces and quotes replace a placeholder node (or push otherwise) with
                // the decoded indent, so the nested content inherits an established indent.
                case '[':
                    Read();
                    SetToken(Token.OpenBracket);
                    ExpectFlow(YamlExpect.FlowSeq);
                    return true;
                case '{':
                    Read();
                    SetToken(Token.OpenBrace);
                    ExpectFlow(YamlExpect.FlowMap);
                    return true;
                // '?' counts as a key indicator only when a space follows; otherwise it falls
                // through to start a plain scalar.
                case '?':
                    // '?' followed by a space is a flow key indicator.
                    if (Peek(1) == ' ') {
                        Read();
                        Read();
                        SetToken(Token.FlowKeyIndicator);
                        return true;
                    }
                    break;
                case ':':
                    if (IsValidIndicator()) {
                        Read();
                        return SetToken(Token.ValueIndicator);
                    }
                    break;
                // The opening quote is read before the state change, so the quoted state starts at
                // the quote.
                case '"':
                    Read();
                    ExpectFlow(YamlExpect.DoubleQuoted);
                    return SetToken(Token.DoubleQuote);
                case '\'':
                    Read();
                    ExpectFlow(YamlExpect.SingleQuoted);
                    return SetToken(Token.SingleQuote);
            }
            return PlainBegin();
        }
        #endregion

        #region Flow Collection

        /// <summary>
        /// Closing brackets pop back to the state the collection replaced or was pushed over. ','
        /// is returned as a Comma, and an explicit key '?' pushes a FlowNode for the key.
        /// </summary>
        private bool FlowCollectionContinue() {
            if (ScanIndent()) {
                return true;
            }

            if (ScanSeparation()) return true;

            switch (Peek()) {
                // The closing character is read and the token set before popping, so the Close
                // token ends with the collection.
                case ']':
                    Read();
                    return PopAndSetToken(Token.CloseBracket);
                case '}':
                    Read();
                    return PopAndSetToken(Token.CloseBrace);
                case ':':
                    if (IsValidIndicator()) {
                        Read();
                        return SetToken(Token.ValueIndicator);
                    }
                    break;
                case ',':
                    Read();
                    return SetToken(Token.Comma);
                case '?':
                    Read();
                    SetToken(Token.FlowKeyIndicator);
                    ExpectFlow(YamlExpect.FlowNode);
                    return true;
            }

            return FlowNodeContinue();
        }

        #endregion

        #region Plain Scalar

        /// <summary>
        /// Consumes nothing: the zero-length PlainScalar token marks the start, and the text
        /// arrives in later TextContent tokens from the chosen plain state.
        /// </summary>
        private bool PlainBegin() {
            SetToken(Token.PlainScalar);
            ExpectFlow(State.IsBlockContext ? YamlExpect.BlockPlain : YamlExpect.FlowPlain);
            return true;
        }

        /// <summary>
        /// Returns one TextContent per call. The scalar ends with a PlainEnd that pops the state:
        /// at an indicator ':' while InKey, at " #" at the start of the call, or at an outdent.
        /// </summary>
        private bool BlockPlainContinue() {
            if(PeekToken("#"))
                return PopAndSetToken(Token.PlainEnd);

            // An Outdent from ScanIndent has already popped this scalar's state; relabelling it
            // PlainEnd lets consumers see the scalar end there.
            if (ScanIndent() || ScanSeparation()) {
                if(Token == Token.Outdent) SetToken(Token.PlainEnd);
                return true;
            }

            while (true) {
                switch (Peek()) {
                    case '#':       // May end a Plain scalar
                        return ScanCommentOrBreak();
                    // Outside a key, ':' is read as ordinary content.
                    case ':':
                        if (State.InKey && IsValidIndicator()) {
                            return PopAndSetToken(Token.PlainEnd);
                        }
                        break;
                }
                // Reading one character first makes progress even when that character is itself in
                // the stop set.
                Read();
                SkipPlain(BlockPlainBreakCharacters);

                // A tab is allowed only as trailing white space before a comment or line break;
                // then the tab and the white space after it are all returned to the input. A tab
                // inside the text is reported as unexpected.
                if (Peek() == '\t') {
                    Read();
                    int spaces = ReadSpacesAndTabs();
                    if (Peek() != '#' && !IsBreak(Peek())) {
                        Backup(spaces);
                        return ScanUnexpected();
                    }
                    Backup(spaces + 1);
                }
                // Trailing spaces are left out of the text, so separation between words or before
                // a break is scanned as its own token.
                BackOverSpacesOnly();
                return SetToken(Token.TextContent);
            }
        }
        #endregion

        #region Quoted Scalar

        /// <summary>
        /// Leading white space on continuation lines is separation, skipped only right after
        /// IndentSpaces or at column 0.
        /// </summary>
        private bool SingleQuotedContinue() {
            if (ScanIndent())
                return true;

            if (_lastToken == Token.IndentSpaces || CurrentIndent == 0)
                if (ScanSeparation()) return true;

            char ch = Read();
            switch (ch) {
                // White space that runs up to a line break is dropped by ScanEOL, which consumes
                // the break; otherwise the run starts a text token.
                case ' ':
                case '\t':
                    ReadSpacesAndTabs();
                    if (IsBreak(Peek()))
                        return ScanEOL();
                    AdvanceTo(SingleQuoteBreakCharacters);
                    return SetToken(Token.TextContent);
                // A doubled quote pushes SinglePrime, and the first quote becomes
                // EscapeWhiteSpace; SinglePrime then returns the second quote as literal text.
                case '\'':
                    if (Peek() == '\'') {
                        Expect(YamlExpect.SinglePrime);
                        return SetToken(Token.EscapeWhiteSpace);
                    }
                    // The closing quote: the interim TextContent is replaced by SingleQuote once
                    // the quote is read, and the state returns to its parent.
                    Backup(1);
                    UnfoldFlowTextToken();
                    Read('\'');
                    EndToken();
                    return PopAndSetToken(Token.SingleQuote);
                // A break or end of buffer inside quotes is backed up and handed to ScanEOL, so
                // the scalar continues on the next line.
                case '\0':
                case '\r':
                case '\n':
                    Backup(1);
                    return ScanEOL();
            }
            // Text runs up to a quote or line break; trailing spaces and tabs before a break are
            // backed over.
            AdvanceTo(SingleQuoteBreakCharacters);
            if (IsBreak(Peek()))
                BackOverSpacesAndTabs();
            return SetToken(Token.TextContent);
        }

        /// <summary>
        /// Returns the one escaped character as TextContent and leaves the prime state.
        /// </summary>
        private bool SinglePrime() {
            TokenText = Read().ToString();
            return PopAndSetToken(Token.TextContent);
        }

        /// <summary>
        /// Returns false without consuming anything unless at '\0' or at a line break; SkipEOL
        /// consumes the break.
        /// </summary>
        private bool ScanEOL() {
            switch (Peek()) {
                case '\0':
                    return SetToken(Token.EndOfStream);
                case '\n':
                case '\r':
                    break;
                default:
                    return false;
            }
            SkipEOL();
            return SetToken(Token.Newline);
        }

        /// <summary>
        /// Consumes the rest of the line into the current token without setting a token type.
        /// </summary>
        public void SkipToEOL() {
            ReadLine();
            EndToken();
        }

        /// <summary>
        /// Lookahead helper for IsImplicitKey: stops after the closing quote, treats '' as an
        /// escaped quote, and also stops at a line break or end of buffer.
        /// </summary>
        private void SkipSingleQuoted() {
            Read();
            while (true) {
                AdvanceTo(SingleQuoteBreakCharacters);
                char ch = Peek();
                if (ch != '\'') return;
                Read();
                if (Peek() == '\'') {
                    Read();
                    continue;
                }
                return;
            }
        }

        private void SkipDoubleQuoted() {
            Read();     // Dump the delimiter
            while (true) {
                AdvanceTo(DoubleQuoteBreakCharacters);
                switch (Peek()) {
                    case '"':
                        Read();
                        return;
                    case '\\':
                        Read();
                        // The escaped character is consumed too, so an escaped quote or backslash
                        // neither closes the scalar nor starts another escape.
                        Read();
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Closes the token and marks it as TextContent; callers then set a different token after
        /// reading the closing quote.
        /// </summary>
        private bool UnfoldFlowTextToken() {
            EndToken();
            return SetToken(Token.TextContent);
        }

        /// <summary>
        /// Mirrors SingleQuotedContinue, with backslash escapes in place of doubled quotes.
        /// </summary>
        private bool DoubleQuotedContinue() {
            if (ScanIndent())
                return true;

            if (_lastToken == Token.IndentSpaces || CurrentIndent == 0)
                if (ScanSeparation()) return true;
            
            while (true) {
                char ch = Peek();
                switch (ch) {
                    case ' ':
                    case '\t':
                        ReadSpacesAndTabs();
                        if (IsBreak(Peek()))
                            return ScanEOL();
                        goto default;
                    default:
                        AdvanceTo(DoubleQuoteBreakCharacters);
                        if (IsBreak(Peek()))
                            BackOverSpacesAndTabs();
                        return SetToken(Token.TextContent);
                    // The quote is read and the token closed before popping, so the DoubleQuote
                    // token ends with the quote.
                    case '"':
                        UnfoldFlowTextToken();
                        Read();
                        EndToken();
                        return PopAndSetToken(Token.DoubleQuote);
                    case '\\':
                        Read();
                        ch = Peek();
                        switch (ch) {
                            // For escaped space, tab, quote or backslash, the backslash becomes
                            // EscapeWhiteSpace and DoublePrime is pushed to return the next
                            // character literally.
                            case ' ':
                            case '\t':
                            case '"':
                            case '\\':
                                Expect(YamlExpect.DoublePrime);
                                return SetToken(Token.EscapeWhiteSpace);
                            default:
                                switch (ch) {
                                    case '0':
                                        return Insert('\0');
                                    case 'a':
                                        return Insert('\a');
                                    case 'b':
                                        return Insert('\b');
                                    case 't':
                                        return Insert('\t');
                                    case 'n':
                                        return Insert('\n');
                                    case 'v':
                                        return Insert('\v');
                                    case 'f':
                                        return Insert('\f');
                                    case 'r':
                                        return Insert('\r');
                                    case 'e':
                                        return Insert(Unicode.Escape);
                                    case 'N':
                                        return Insert(Unicode.NEL);
                                    case '_':
                                        return Insert(Unicode.NBS);
                                    case 'L':
                                        return Insert(Unicode.LS);
                                    case 'P':
                                        return Insert(Unicode.PS);
                                    case 'x':
                                        return ScanUnicodeHex(2);


                                    // An escaped line break is consumed and marked with a pushed
                                    // DoubleEscapedLineBreak state, which the next call pops at
                                    // once.
                                    case '\r':
                                    case '\n':
                                        SkipEOL();
                                        Expect(YamlExpect.DoubleEscapedLineBreak);
                                        return SetToken(Token.EscapedLineBreak);
                                    case 'u':
                                        return ScanUnicodeHex(4);
                                    case 'U':
                                        return ScanUnicodeHex(8);
                                    // An unknown escape letter is consumed and reported as YA105,
                                    // still as an Escape token.
                                    default:
                                        Read();
                                        AddError("YA105");
                                        return SetToken(Token.Escape);
                                }
                        }
                }
            }
        }

        private bool DoubleEscapedLineBreakContinue() {
            // The marker state is popped with a NoOp token, and quoted scanning continues on the
            // new line in the same call, so that text's token replaces the NoOp.
            PopAndSetToken(Token.NoOp);
            return DoubleQuotedContinue();
        }

        private bool DoublePrime() {
            TokenText = Read().ToString();
            return PopAndSetToken(Token.TextContent);
        }

        /// <summary>
        /// Consumes the escape letter and replaces the token text with the decoded character.
        /// </summary>
        private bool Insert(char c) {
            Read();
            TokenText = c.ToString();
            return SetToken(Token.Escape);
        }

        /// <summary>
        /// Consumes the escape letter, then reads exactly the given number of hex digits,
        /// case-insensitively.
        /// </summary>
        private bool ScanUnicodeHex(int digits) {
            Read();
            int chValue = 0;
            for (int i = 0; i < digits; i++) {
                char ch = Char.ToUpper(Read(), CultureInfo.InvariantCulture);
                chValue *= 16;
                if (ch >= '0' && ch <= '9')
                    chValue += ch - '0';
                else if (ch >= 'A' && ch <= 'F')
                    chValue += ch - 'A' + 10;
                else {
                    while (++i < digits) Read();
                    // After a bad digit the remaining expected digits are still consumed, so the
                    // token covers the full escape length.
                    AddError("YA106", digits);
                    return SetToken(Token.Escape);
                }
            }
            // Eight digits can go past int range and wrap negative when arithmetic is unchecked;
            // the < 0 test also rejects that. Surrogate code points are rejected, and valid ones
            // become one or two UTF-16 chars.
            if (chValue < 0 || chValue > 0x10FFFF) {
                AddError("YA107");
            } else if (chValue >= 0xD800 && chValue <= 0xDFFF) {
                AddError("YA108");
            } else
                TokenText = Char.ConvertFromUtf32(chValue);

            return SetToken(Token.Escape);
        }

        #endregion

        #region Plain Scalar Helpers

        /// <summary>
        /// End of buffer: EndOfStream in incremental mode, otherwise pop one state with Outdent. A
        /// '#' comment runs to the end of the line.
        /// </summary>
        private bool ScanCommentOrBreak() {
            switch (Peek()) {
                case '\0':
                    if (_incrementalMode)
                        return SetToken(Token.EndOfStream);
                    return PopAndSetToken(Token.Outdent);
                case '#':
                    Read();
                    ReadLine();
                    return SetToken(Token.Comment);
                default:
                    return ScanEOL();
            }
        }

        /// <summary>
        /// Skips plain text; '#' ends it only when a space comes just before it, and ':' only when
        /// IsValidIndicator accepts it, so "a#b" and "a:b" stay inside the scalar.
        /// </summary>
        private void SkipPlain(char[] breakCharacters) {
            while (true) {
                AdvanceTo(breakCharacters);
                switch (Peek()) {
                    case '#':
                        if (PreviousChar == ' ') return;
                        Read();
                        break;
                    case ':':
                        if (IsValidIndicator())
                            return;
                        Read();
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// In block context ':' is an indicator only when white space follows. In flow context it
        /// also counts right after a closing bracket, brace or quote (as in {"a":1}) or when
        /// followed by ',', ']' or '}'.
        /// </summary>
        private bool IsValidIndicator() {
            char ch1 = Peek(1);

            if (!State.IsBlockContext) {
                switch (_lastToken) {
                    case Token.CloseBrace:
                    case Token.CloseBracket:
                    case Token.DoubleQuote:
                    case Token.SingleQuote:
                        return true;
                }

                switch (ch1) {
                    case ',':
                    case ']':
                    case '}':
                        return true;
                }
            }
            return IsWhiteSpace(ch1);
        }

        /// <summary>
        /// Like BlockPlainContinue, but flow indicators end the scalar and are left unread, so
        /// FlowCollectionContinue handles them in the parent state; a valid ':' ends it whether or
        /// not InKey is set.
        /// </summary>
        private bool FlowPlainContinue() {
            if (PeekToken("#"))
                return PopAndSetToken(Token.PlainEnd);
            if (ScanIndent() || ScanSeparation()) {
                if(Token == Token.Outdent) SetToken(Token.PlainEnd);
                return true;
            }

            while (true) {
                char ch = Peek();

                switch (ch) {
                    case '#':
                        return ScanCommentOrBreak();
                    case ',':
                    case '[':
                    case ']':
                    case '{':
                    case '}':
                        return PopAndSetToken(Token.PlainEnd);
                    case ':':
                        if (IsValidIndicator()) {
                            return PopAndSetToken(Token.PlainEnd);
                        }
                        break;
                }
                Read();
                SkipPlain(FlowPlainBreakCharacters);

                if (Peek() == '\t') {
                    Read();
                    int spaces = ReadSpacesAndTabs();
                    if (Peek() != '#' && !IsBreak(Peek())) {
                        Backup(spaces);
                        return ScanUnexpected();
                    }
                    Backup(spaces + 1);
                }
                BackOverSpacesOnly();
                return SetToken(Token.TextContent);
            }
        }

        /// <summary>
        /// Reads through the first line break, or stops before a '#' that follows a space.
        /// </summary>
        private void AdvanceToCommentOrEnd() {
            char last = '\0';
            while (true) {
                char ch = last;
                last = Read();
                if (IsBreak(last) || last == '#' && ch == ' ') {
                    if (last == '#') Backup(1);
                    return;
                }
            }
        }

        /// <summary>
        /// Lookahead over the rest of the line to decide whether it is an implicit key; nothing is
        /// consumed. After a key, anchor, alias or tag token it returns false, so a line already
        /// treated as a key is not tested again.
        /// </summary>
        protected bool IsImplicitKey(char[] breakCharacters) {
            switch (_lastToken) {
                case Token.ImplicitKey:
                case Token.FlowKeyIndicator:
                case Token.Anchor:
                case Token.Alias:
                case Token.Tag:
                    return false;
            }

            // The lookahead stops after 1024 characters; a key longer than that is not recognised.
            int maxOffset = Offset + 1024;
            using (SaveOffset()) {
                int flowMap = 0;
                while (maxOffset > Offset) {
                    char peek = Peek();
                    // Reaching the end of the line, a comment, or a character that cannot start
                    // plain text means no key.
                    switch (peek) {
                        case '\0':
                        case '\r':
                        case '\n':
                            return false;
                        case '#':
                        case '@':
                        case '?':
                        case '|':
                        case '`':
                            return false;
                        // Properties before the key are skipped with any spaces after them, and
                        // the scan goes on.
                        case '&':
                        case '*':
                            FinishTagChars();
                            SkipSpaces();
                            continue;
                        case '!':
                            Read();
                            if (Peek() == '<') {
                                Read();
                                FinishUriChars();
                                if (Peek() == '>') Read();
                            } else FinishTagChars();
                            SkipSpaces();
                            continue;
                        case '-':
                            // the '-' indicator is not actually an indicator if it is part of a directive or document indicator
                            if (IsListIndicator() && Peek() == ' ') return false;
                            break; // content
                        case ':':
                            return false;
                        // A comma outside brackets means no key; inside brackets it is skipped
                        // like a tab.
                        case ',':
                            if (flowMap == 0) return false;

                            goto case '\t';
                        case '\t':
                            Read();
                            continue;
                        // flowMap counts open brackets and braces, so a ':' inside them does not
                        // decide the answer.
                        case '[':
                        case '{':
                            flowMap++;
                            Read();
                            continue;
                        // Closing to depth 0 decides at once: a key only if ':' follows. Example:
                        // "[a, b]: c" is a key.
                        case '}':
                        case ']':
                            if (--flowMap < 0) return false;
                            Read();
                            SkipSpaces();

                            if (flowMap == 0)
                                return Peek() == ':';
                            continue;
                        // A quoted scalar followed by ':' outside brackets is a key; inside
                        // brackets the ':' is consumed and the scan goes on.
                        case '\'':
                            SkipSingleQuoted();
                            SkipSpaces();
                            if (Peek() == ':') {
                                if (flowMap == 0) return true;
                                Read();
                                SkipSpaces();
                            }
                            continue;
                        case '\"':
                            SkipDoubleQuoted();
                            SkipSpaces();
                            if (Peek() == ':') {
                                if (flowMap == 0) return true;
                                Read();
                                SkipSpaces();
                            }
                            continue;
                    }
                    // Plain text stops at a ':' that IsValidIndicator accepts. Example: "a: b"
                    // stops before ':' and returns true, while "a:b" keeps ':' as text and ends at
                    // the line break with false.
                    SkipPlain(flowMap > 0 ? FlowPlainBreakCharacters : breakCharacters);
                    SkipSpaces();
                    if (Peek() == ':') {
                        if (flowMap == 0) return true;
                        Read();
                        SkipSpaces();
                    }
                }
            }
            return false;
        }

        #endregion
    }
}
