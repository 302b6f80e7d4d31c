/*
 * Parses a YAML token stream by recursive descent and reports what it finds through overridable
 * callbacks: start and end of sequences and mappings, scalars, anchors, aliases and document ends.
 * The base class builds nothing; its callbacks only write traces. Each Parse method checks the
 * current token and returns false without consuming anything when it does not match, so
 * alternatives are chained with ||. The current token is cached in _token; NextToken skips layout
 * tokens, while NextRawToken keeps them so that block and flow scalar text can rebuild line
 * breaks. Callers call ParseDocument once per document, and %TAG handles from each header take
 * effect when its "---" marker arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;
using Microsoft.Scripting.Utils;

namespace CymeDex.Yaml {

    /// <summary>
    /// Subclasses receive the document structure by overriding the On* methods. TagUri holds the
    /// tag set by the most recent ParseProperties or ParseTagProperty call, and the start and
    /// scalar callbacks read it.
    /// </summary>
    public abstract class YamlParser {
        private YamlScanner _scanner;
        /// <summary>
        /// Set by a %YAML directive and cleared when a document ends, so a second %YAML in the same
        /// header reports YA304.
        /// </summary>
        private bool _yamlVersionSetThisDocument;
        /// <summary>
        /// Longest EmptyLine token seen since ScalarStart; the block scalar parsers compare it with
        /// the first content column and warn YA120.
        /// </summary>
        private int _longestEmptyLine;

        /// <summary>
        /// Defaults to Warning, so the token traces, which need Info or Verbose, stay off unless
        /// the switch is raised in configuration.
        /// </summary>
        public static readonly TraceSwitch TraceTokens = new TraceSwitch("YamlParser.TraceTokens", "YamlParser tokens", "Warning");
        /// <summary>
        /// Defaults to Verbose, so the callback traces are on; they go through Debug.WriteLine and
        /// are therefore written only in builds with DEBUG defined.
        /// </summary>
        public static readonly TraceSwitch TraceParse = new TraceSwitch("YamlParser.TraceParse", "YamlParser tracing", "Verbose");
        /// <summary>
        /// BeginningOfStream is a sentinel: the Token property reads the first real token lazily
        /// while _token still holds it.
        /// </summary>
        private Token _token = Token.BeginningOfStream;
        /// <summary>
        /// The first document may take any form. Later documents need a "..." or "---" marker
        /// first; see ParseDocument.
        /// </summary>
        private bool _firstDocumentInStream = true;
        /// <summary>
        /// Maps tag text to its resolved Uri. It is cleared at each document end so a resolution
        /// made under one document's handles is not reused in the next.
        /// </summary>
        private readonly Dictionary<string, Uri> _tagCache = new Dictionary<string, Uri>();
        /// <summary>
        /// Handle-to-prefix map used to resolve tags. The constructor seeds it with "!" and "!!".
        /// Entries from later %TAG directives overwrite existing ones but are never removed, so
        /// they carry into later documents.
        /// </summary>
        private readonly Dictionary<string, Uri> _tagDocumentMap = new Dictionary<string, Uri>();
        /// <summary>
        /// %TAG entries collected from the current header. They stay here until OnDirectivesEnd
        /// copies them into _tagDocumentMap and clears this map.
        /// </summary>
        private readonly Dictionary<string, Uri> _tagHeaderMap = new Dictionary<string, Uri>();
        public Uri TagUri { get; private set; }
        public string YamlVersion { get; private set; }
        /// <summary>
        /// Line break text written into scalars for every source break, whatever break the source
        /// used.
        /// </summary>
        private string _normalizedNewLine = "\n";
        private SourceLocation _scalarStart = default(SourceLocation);
        /// <summary>
        /// Text of the block scalar being built. Its breaks go into _lineBreaks first and are held
        /// back until more content arrives or ScalarChomp decides what happens to them.
        /// </summary>
        private StringBuilder _scalarBuilder = new StringBuilder();
        private StringBuilder _lineBreaks = new StringBuilder();
        /// <summary>
        /// Matches, for example, "%YAML 1.2" and captures "1.2"; the version must be digits, a dot,
        /// then digits.
        /// </summary>
        private static readonly Regex s_yamlDirectiveRegex = new Regex(@"^%YAML\s+(\d+\.\d+)\s*$");
        /// <summary>
        /// Captures a handle such as "!", "!!" or "!m!" and a prefix without spaces. The trailing
        /// bang is optional here, so "!m" matches but is then rejected by IsValidTagHandle.
        /// </summary>
        private static readonly Regex s_tagDirectiveRegex = new Regex(@"^%TAG\s+(!\w*!?) +(\S+)\s*$");

        [CLSCompliant(false)]
        protected YamlParser(YamlScanner scanner) {
            _scanner = scanner;
            _tagDocumentMap.Add("!", YamlLanguage.NonPlainScalarUri);
            _tagDocumentMap.Add("!!", new Uri("tag:yaml.org,2002:"));
            NormalizedNewLine = "\n";
        }

        /// <summary>
        /// Creates its own scanner and points it at the given text.
        /// </summary>
        protected YamlParser(string yamlText) : this(new YamlScanner()) {
            _scanner.SetSource(yamlText);
        }

        /// <summary>
        /// Set this parser to the source
        /// </summary>
        public void SetSource(ScriptSource source) { _scanner.SetSource(source); }

        public ErrorSink ErrorSink {
            get { return _scanner.ErrorSink; }
            set { _scanner.ErrorSink = value; }
        }

        /// <summary>
        /// Each AddError overload returns false, so a parse method can report and fail in one
        /// statement: "return AddError(...)".
        /// </summary>
        protected bool AddError(string errorCode){
            _scanner.AddError(errorCode, _scanner.TokenText);
            return false;
        }
        protected bool AddError(string errorCode, SourceSpan span){
            _scanner.AddError(errorCode, span, Severity.Error);
            return false;
        }
        protected bool AddError(Severity severity, string errorCode, SourceSpan span){
            _scanner.AddError(severity, errorCode, span);
            return false;
        }
        protected void IssueWarning(string errorCode) { _scanner.AddError(Severity.Warning, errorCode, _scanner.TokenText); }
        private string DebugText { get { return _scanner.DebugLookahead; } }

        /// <summary>
        /// Reads from the scanner only while the sentinel is still cached. After that it returns
        /// the current token without advancing; only NextToken and NextRawToken move forward.
        /// </summary>
        private Token Token {
            [DebuggerStepThrough]
            get {
                if (_token == Token.BeginningOfStream) NextToken();
                return _token;
            }
        }

        /// <summary>
        /// Drops only IndentSpaces and keeps Newline, EmptyLine and Comment tokens, which block and
        /// flow scalar parsing need in order to rebuild line breaks.
        /// </summary>
        private Token NextRawToken() {
            while (true) {
                _token = _scanner.NextToken();
                if (TraceTokens.TraceVerbose) Trace.WriteLine(Token, "NextToken");
                if (_token != Token.IndentSpaces) return _token;
            }
        }

        /// <summary>
        /// Skips indentation, comments and newlines. InconsistentIndent is reported as warning
        /// YA117, spanning from the line start to the token end, and then skipped as well.
        /// </summary>
        private Token NextToken() {
            while (true) {
                _token = _scanner.NextToken();
                switch (_token) {
                    case Token.InconsistentIndent:
                        AddError(Severity.Warning, "YA117", new SourceSpan(_scanner.LineStart, _scanner.TokenEnd));
                        continue;
                    case Token.IndentSpaces:
                    case Token.Comment:
                    case Token.Newline:
                        continue;
                }
                if (TraceTokens.TraceInfo) {
                    Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "Parser Token: {0} <{2}> {1}", _token, _scanner.TokenSpan, Utility.DebugDisplay(TokenText)));
                }
                return _token;
            }
        }
        protected virtual void OnAnchor(string anchor) {
            if (TraceParse.TraceVerbose) Debug.WriteLine(anchor, _scanner.TokenSpan + "\tOnAnchor");
        }
        /// <summary>
        /// Commits the header's %TAG handles to the document map. A handle defined again replaces
        /// its old prefix, and handles not mentioned keep their earlier prefix.
        /// </summary>
        private void OnDirectivesEnd() {
            if (TraceParse.TraceVerbose) Debug.WriteLine(TokenText, _scanner.TokenSpan.Start + "\tOnDirectivesEnd");
            foreach (var e in _tagHeaderMap.Keys) _tagDocumentMap[e] = _tagHeaderMap[e];
            _tagHeaderMap.Clear();
        }
        protected virtual void OnDocumentEnd() {
            if (TraceParse.TraceVerbose) Debug.WriteLine(TokenText, _scanner.TokenSpan.Start + "\tOnDocumentEnd ");
        }
        /// <summary>
        /// Tries %YAML first, then %TAG. Any other directive gets warning YA002 and is otherwise
        /// ignored.
        /// </summary>
        private void OnDirective(string directive) {
            if (TraceParse.TraceVerbose) Debug.WriteLine(directive, _scanner.TokenSpan.Start + "\tOnDirective");
            var match = s_yamlDirectiveRegex.Match(directive);
            if (match.Success) {
                OnYamlDirective(match.Groups[1].Value);
            } else {
                match = s_tagDirectiveRegex.Match(directive);
                if (match.Success) {
                    OnTagDirective(match.Groups[1].Value, match.Groups[2].Value);
                } else {
                    IssueWarning("YA002");
                }
            }
        }
        /// <summary>
        /// A repeated directive reports YA304, and a version other than 1.1 or 1.2 warns YA001. In
        /// both cases the version is still stored, so the last directive wins.
        /// </summary>
        private void OnYamlDirective(string version) {
            Utility.ValidateArgumentNotNull(version, "version");
            if (_yamlVersionSetThisDocument) AddError("YA304");
            switch (version) {
                case "1.1":
                case "1.2":
                    break;
                default:
                    IssueWarning("YA001");
                    break;
            }
            
            YamlVersion = version;
            _yamlVersionSetThisDocument = true;
        }
        /// <summary>
        /// Checks the handle (YA306), then the prefix (YA307). A prefix beginning with "!" is
        /// stored as a relative Uri and any other prefix as an absolute one. The entry goes into
        /// the header map and has no effect until OnDirectivesEnd.
        /// </summary>
        private void OnTagDirective(string handle, string prefix) {
            if (!IsValidTagHandle(handle)) {
                AddError("YA306");
            } else if (!IsValidTagUri(prefix)) {
                AddError("YA307");
            } else {
                // The duplicate is reported; the later prefix replaces the earlier one.
                if (_tagHeaderMap.ContainsKey(handle)) AddError("YA305");
                Uri uri;
                var uriKind = prefix[0] == '!' ? UriKind.Relative : UriKind.Absolute;
                if (!Uri.TryCreate(prefix, uriKind, out uri)) {
                    AddError("YA307");
                } else {
                    _tagHeaderMap[handle] = uri;
                }
            }
        }
        /// <summary>
        /// The handle must start and end with "!", and the characters between must be letters,
        /// digits or "-". "!" passes because its single character is both first and last and the
        /// loop runs zero times. "!!" and "!a-1!" pass; "!a_b!" fails on the underscore.
        /// </summary>
        private static bool IsValidTagHandle(string handle) {
            if (string.IsNullOrEmpty(handle)) return false;
            if (handle[0] != '!') return false;
            if (handle[handle.Length - 1] != '!') return false;
            // Checks only the characters between the bangs.
            for (int j = 1; j < handle.Length - 1; j++) {
                if (!char.IsLetterOrDigit(handle, j) && handle[j] != '-') return false;
            }
            return true;
        }
        /// <summary>
        /// A leading "!" marks a local prefix and is stripped before the relative check, so "!my-"
        /// checks "my-". Any other prefix must be a well-formed absolute URI.
        /// </summary>
        private static bool IsValidTagUri(string uri) {
            if (string.IsNullOrEmpty(uri)) return false;
            if (uri[0] == '!') {
                uri = uri.Substring(1);
                return Uri.IsWellFormedUriString(uri, UriKind.Relative);
            } else {
                return Uri.IsWellFormedUriString(uri, UriKind.Absolute);
            }
        }
        /// <summary>
        /// Resolves tag text in this order: cached value; a lone "!" to NonPlainScalarUri; verbatim
        /// "!&lt;...&gt;"; text with no second bang as a relative Uri; otherwise the handle, up to
        /// and including the second bang, is looked up and its prefix is joined with the rest. For
        /// example "!!str": bangIndex is 2, so the handle is "!!" and the suffix is "str", giving
        /// "tag:yaml.org,2002:str". An unknown handle reports YA308 and resolves to the handle
        /// itself as a relative Uri.
        /// </summary>
        private Uri TagToUri(string tag) {
            Uri result = YamlLanguage.NonspecificTagUri;
            if (!_tagCache.TryGetValue(tag, out result)) {
                if (tag.Length == 1) {
                    result = YamlLanguage.NonPlainScalarUri;
                } else if (tag.StartsWith("!<", StringComparison.Ordinal) && tag.EndsWith(">", StringComparison.Ordinal)) {
                    // Substring(2, Length - 3) removes "!<" and ">", so "!<!bar>" yields "!bar",
                    // which is parsed as relative because it begins with "!".
                    var uriKind = tag[2] == '!' ? UriKind.Relative : UriKind.Absolute;
                    if (!Uri.TryCreate(tag.Substring(2, tag.Length - 3), uriKind, out result)) AddError("YA307");
                } else {
                    // IndexOf returns -1 when there is no second "!", so bangIndex is 0 in that
                    // case and otherwise points just past the second bang.
                    int bangIndex = tag.IndexOf('!', 1) + 1;
                    if (bangIndex == 0) {
                        if (!Uri.TryCreate(tag, UriKind.Relative, out result)) AddError("YA307");
                    } else {
                        string tagHandle = tag.Substring(0, bangIndex);
                        string tagSuffix = tag.Substring(tagHandle.Length);
                        Uri tagPrefix;
                        if (!_tagDocumentMap.TryGetValue(tagHandle, out tagPrefix)) {
                            AddError("YA308");
                            Uri.TryCreate(tagHandle, UriKind.Relative, out result);
                        } else if (tagPrefix.IsAbsoluteUri) {
                            if (!Uri.TryCreate(tagPrefix.ToString() + tagSuffix, UriKind.Absolute, out result)) AddError("YA307");
                        } else {
                            if (!Uri.TryCreate(tagPrefix.ToString() + tagSuffix, UriKind.Relative, out result)) AddError("YA307");
                        }
                    }
                }
                // Every outcome is cached, including failed ones, so a tag repeated in the same
                // document is not reported again.
                _tagCache.Add(tag, result);
            }
            return result;
        }
        protected virtual void OnAlias(string anchor) {
            if (TraceParse.TraceVerbose) Debug.WriteLine(anchor, _scanner.TokenSpan + "\tOnAlias");
        }
        protected virtual void OnStartSequence() {
            if (TraceParse.TraceVerbose) {
                Debug.WriteLine(TokenText, _scanner.TokenSpan + "\tOnStartSequence   <" + TagUri + ">  ");
                Debug.Indent();
            }
        }
        protected virtual void OnEndSequence() {
            if (TraceParse.TraceVerbose) {
                Debug.Unindent();
                Debug.WriteLine(TokenText, _scanner.TokenSpan.Start + "\tOnEndSequence");
            }
        }
        protected virtual void OnStartMapping() {
            if (TraceParse.TraceVerbose) {
                Debug.WriteLine(TokenText, _scanner.TokenSpan.Start + "\tOnStartMapping <" + TagUri + ">  ");
                Debug.Indent();
            }
        }
        protected virtual void OnEndMapping() {
            if (TraceParse.TraceVerbose) {
                Debug.Unindent();
                Debug.WriteLine(TokenText, _scanner.TokenSpan.Start + "\tOnEndMapping");
            }
        }
        protected virtual void OnScalar(string value) {
            if (TraceParse.TraceVerbose) Debug.WriteLine(Utility.DebugDisplay(value), _scanner.TokenSpan + "\tOnScalar  <" + TagUri + ">  ");
        }
        public string TokenText { get { return _scanner.TokenText; } }
        public SourceSpan TokenSpan { get { return _scanner.TokenSpan; } }
        public SourceLocation TokenStart { get { return _scanner.TokenSpan.Start; } }
        /// <summary>
        /// Substring(1) drops the alias indicator character and passes only the anchor name.
        /// </summary>
        private bool ParseAliasNode() {
            if (Token != Token.Alias) return false;
            OnAlias(TokenText.Substring(1));
            NextToken();
            return true;
        }
        /// <summary>
        /// Always succeeds. Callers use it as the fallback for an absent key, value or document so
        /// that the callbacks still see a node in that place.
        /// </summary>
        private bool ParseEmptyScalar() {
            OnScalar(string.Empty);
            return true;
        }
        /// <summary>
        /// Expects an Outdent before the empty scalar; if none is there it reports YA101.
        /// </summary>
        private bool ParseEmptyNode() {
            ConsumeOutdent();
            return ParseEmptyScalar();
        }
        private bool ParseDoubleQuoted() {
            if (Token != Token.DoubleQuote) return false;
            return ParseFlowScalar(Token.DoubleQuote);
        }
        private bool ParseSingleQuoted() {
            if (Token != Token.SingleQuote) return false;
            return ParseFlowScalar(Token.SingleQuote);
        }
        /// <summary>
        /// A plain scalar has no closing quote; the scanner ends it with a PlainEnd token.
        /// </summary>
        private bool ParsePlain() {
            if (Token != Token.PlainScalar) return false;
            return ParseFlowScalar(Token.PlainEnd);
        }
        /// <summary>
        /// On a missing "]" it reports YA113 over the whole sequence and YA115 on the token found
        /// instead. OnEndSequence fires either way, and NextToken runs whether or not the bracket
        /// was there.
        /// </summary>
        private bool ParseFlowSequence() {
            if (Token != Token.OpenBracket) return false;
            var openSpan = _scanner.TokenSpan;
            OnStartSequence();
            NextToken();
            ParseFlowSeqEntries();
            if (Token != Token.CloseBracket) {
                AddError("YA113", new SourceSpan(openSpan.Start, _scanner.TokenEnd));
                AddError("YA115", _scanner.TokenSpan);
            }
            OnEndSequence();
            NextToken();
            return true;
        }
        /// <summary>
        /// Stops when an entry fails or a comma is missing. A trailing comma before "]" is accepted
        /// because the next entry fails on CloseBracket and ends the loop. Always returns true.
        /// </summary>
        private bool ParseFlowSeqEntries() {
            while (ParseFlowSeqEntry()) {
                if (!MatchToken(Token.Comma)) {
                    break;
                }
            }
            return true;
        }
        /// <summary>
        /// An entry in key/value form is reported as a one-pair mapping inside the sequence, so
        /// "[a: 1]" gives a sequence holding the mapping a→1.
        /// </summary>
        private bool ParseFlowSeqEntry() {
            switch (Token) {
                case Token.ImplicitKey:
                case Token.ValueIndicator:
                    OnStartMapping();
                    ParseFlowPairEntry();
                    OnEndMapping();
                    return true;
                case Token.FlowKeyIndicator:
                    OnStartMapping();
                    NextToken();
                    ParseFlowMapExplicitEntry();
                    OnEndMapping();
                    return true;
            }
            return ParseFlowNode();
        }
        /// <summary>
        /// Resets TagUri first, so a node without a tag does not inherit the previous one. An
        /// anchor and a tag are accepted in either order, at most one of each. Further anchors or
        /// tags report YA122 and an alias after the properties reports YA123; each of these is
        /// skipped. Returns false, with TagUri still reset, when no property starts here.
        /// </summary>
        private bool ParseProperties() {
            TagUri = YamlLanguage.NonspecificTagUri;
            switch (Token) {
                case Token.Anchor:
                    ParseAnchorProperty();
                    ParseTagProperty();
                    break;
                case Token.Tag:
                    ParseTagProperty();
                    ParseAnchorProperty();
                    break;
                default:
                    return false;
            }
            while (Token == Token.Anchor || Token == Token.Tag) {
                AddError("YA122");
                NextToken();
            }
            if (Token == Token.Alias) {
                AddError("YA123");
                NextToken();
            }
            return true;
        }
        private string DebugLookahead { get { return _scanner.DebugLookahead; } }
        private string DebugToken { get { return _scanner.DebugToken; } }
        private SourceLocation CurrentLocation { get { return _scanner.CurrentLocation; } }
        private bool ParseTagProperty() {
            if (Token != Token.Tag) return false;
            TagUri = TagToUri(TokenText);
            NextToken();
            return true;
        }
        private bool ParseAnchorProperty() {
            if (Token != Token.Anchor) return false;
            OnAnchor(TokenText.Substring(1));
            NextToken();
            return true;
        }
        /// <summary>
        /// The first entry follows BlockSeqBegin and each later entry follows BlockSeqNext, until
        /// Outdent or end of stream. Other tokens are skipped one by one, with YA111 reported once
        /// per run of them.
        /// </summary>
        private bool ParseBlockSequence() {
            if (Token != Token.BlockSeqBegin) return false;
            OnStartSequence();
            NextToken();
            ParseBlockOrEmptyNode();
            // Records whether YA111 was already reported for the current run of unexpected tokens;
            // BlockSeqNext clears it.
            var emptyNode = false;
            for (;;) {
                switch (Token) {
                    case Token.Outdent:
                    case Token.EndOfStream:
                        emptyNode = false;
                        OnEndSequence();
                        // As for mappings, no Outdent follows the end of the stream.
                        if (Token != Token.EndOfStream) ConsumeOutdent();
                        return true;
                    case Token.BlockSeqNext:
                        emptyNode = false;
                        NextToken();
                        ParseBlockOrEmptyNode();
                        break;
                    case Token.InconsistentIndent:
                        AddError(Severity.Warning, "YA117", new SourceSpan(_scanner.LineStart, _scanner.TokenEnd));
                        return false;
                    default:
                        if (!emptyNode) AddError("YA111");
                        emptyNode = true;
                        NextToken();
                        break;
                }
            }
        }

        /// <summary>
        /// Always succeeds: when no block node is found, the entry becomes an empty scalar after an
        /// Outdent.
        /// </summary>
        private bool ParseBlockOrEmptyNode() {
            if (!ParseBlockNode()) ParseEmptyNode();
            return true;
        }
        /// <summary>
        /// Reads entries until Outdent or end of stream. If an entry fails to parse, it skips the
        /// rest of the line, reports YA112 and returns false.
        /// </summary>
        private bool ParseBlockMapping() {
            if (Token != Token.BlockMappingBegin) return false;
            OnStartMapping();
            NextToken();
            while (true) {
                if (!ParseBlockMapEntry()) {
                    _scanner.SkipToEOL();
                    return AddError("YA112");
                }
                if (Token == Token.Outdent || Token == Token.EndOfStream) {
                    break;
                }
            }
            OnEndMapping();
            if (Token != Token.EndOfStream) ConsumeOutdent();
            return true;
        }
        /// <summary>
        /// Accepts three entry forms: explicit "? key", implicit "key:", and a bare ": value",
        /// whose key is reported as an empty scalar first.
        /// </summary>
        private bool ParseBlockMapEntry(){
            switch (Token) {
                case Token.BlockKeyIndicator:
                    return ParseBlockMapExplicitEntry();
                case Token.ImplicitKey:
                    return ParseBlockMapImplicitEntry();
                case Token.ValueIndicator:
                    ParseEmptyScalar();
                    return ParseBlockMapImplicitValue();
                default:
                    return false;
            }
        }
        /// <summary>
        /// When no ":" follows the explicit key, the value is an empty scalar.
        /// </summary>
        private bool ParseBlockMapExplicitEntry() {
            if (!ParseBlockMapExplicitKey()) return false;
            return ParseBlockMapExplicitValue() || ParseEmptyScalar();
        }
        private bool ParseBlockMapExplicitKey() {
            if (Token != Token.BlockKeyIndicator) return false;
            NextToken();
            return ParseBlockOrEmptyNode();
        }
        /// <summary>
        /// When an Outdent follows ":", only a block sequence at that indentation can be the value;
        /// otherwise the value is empty.
        /// </summary>
        private bool ParseBlockMapExplicitValue() {
            if (!MatchToken(Token.ValueIndicator)) return false;
            if (MatchToken(Token.Outdent)) {
                return (Token == Token.BlockSeqBegin) ? ParseBlockNode() : ParseEmptyScalar();
            }
            return ParseBlockOrEmptyNode();
        }
        private bool ParseBlockMapImplicitEntry() {
            if (!ParseBlockMapImplicitKey())  ParseEmptyNode();
            return ParseBlockMapImplicitValue();
        }
        /// <summary>
        /// The key is parsed as a flow node, trying bracketed or quoted content first and then
        /// plain, alias or property forms.
        /// </summary>
        private bool ParseBlockMapImplicitKey() {
            if (!MatchToken(Token.ImplicitKey)) return false;
            return ParseFlowJsonNode() || ParseFlowYamlNode();
        }
        /// <summary>
        /// A missing ":" is treated as an internal error and throws. When no value node is on the
        /// same line, an Outdent is expected and the value is either a block sequence at the key's
        /// indentation or an empty scalar.
        /// </summary>
        private bool ParseBlockMapImplicitValue()
        {
            if (!MatchToken(Token.ValueIndicator)) {
                return InternalError();
            } else if (ParseBlockNode()) {
                return true;
            }
            ConsumeOutdent();
            return (Token == Token.BlockSeqBegin) ? ParseBlockNode() : ParseEmptyScalar();
        }
        private void ConsumeOutdent() {
            if (!MatchToken(Token.Outdent)) {
                AddError("YA101");
            }
        }
        /// <summary>
        /// Properties are read first and then the content forms are tried in order: literal,
        /// folded, block collection, then flow node. The result of ParseProperties is not used.
        /// </summary>
        private bool ParseBlockNode() {
            ParseProperties();
            return
                ParseLiteral() ||
                ParseFolded() ||
                ParseBlockCollection() ||
                ParseFlowNode();
        }
        private string DebugScalar { get { return Utility.VisibleSpacing(_scalarBuilder.ToString()); } }
        /// <summary>
        /// After the header, an optional comment and a line break must follow, or YA101 is
        /// reported. Lines at the base indent (TextContent) are folded with spaces, and
        /// more-indented lines (LeadingWhiteSpace) keep their breaks. The two loops are the same
        /// alternation, started by whichever kind of line comes first.
        /// </summary>
        private bool ParseFolded() {
            if (!MatchRawToken(Token.Folded)) return false;
            if (!ParseBreakComment()) return AddError("YA101");
            if (TraceTokens.TraceInfo) Trace.Indent();
            try {
                ScalarStart();
                ParseEmptyLines();
                // Warns YA120 when a leading empty line is at least as long as the column where
                // the content starts.
                if (!(_longestEmptyLine < _scanner.TokenSpan.Start.Column)) IssueWarning("YA120");
                if (Token == Token.TextContent) {
                    while (Token != Token.Outdent) {
                        if (!ParseUnindentedFoldedLines()) break;
                        // The break between a run of base lines and a run of indented lines is
                        // kept as a real break instead of being folded into a space.
                        _lineBreaks.Append(NormalizedNewLine);
                        if (!ParseIndentedFoldedLines()) break;
                        // Appending an empty string flushes the pending breaks into the scalar
                        // without adding any text.
                        ScalarAppend(string.Empty);
                    }
                } else if (Token == Token.LeadingWhiteSpace) {
                    while (Token != Token.Outdent) {
                        if (!ParseIndentedFoldedLines()) break;
                        ScalarAppend(string.Empty);
                        if (!ParseUnindentedFoldedLines()) break;
                        _lineBreaks.Append(NormalizedNewLine);
                    }
                }
                ScalarChomp();
                return true;
            } finally {
                if (TraceTokens.TraceInfo) Trace.Unindent();
            }
        }
        /// <summary>
        /// Each indented line is appended with its leading whitespace. Its break becomes pending.
        /// Returns false at Outdent so the caller's loop ends.
        /// </summary>
        private bool ParseIndentedFoldedLines() {
            while (Token == Token.LeadingWhiteSpace) {
                ScalarAppend(TokenText);
                if (NextRawToken() == Token.TextContent) {
                    ScalarAppend(TokenText);
                    NextRawToken();
                }
                if (MatchRawToken(Token.Newline)) _lineBreaks.Append(NormalizedNewLine);
                ParseEmptyLines();
            }
            return Token != Token.Outdent;
        }
        /// <summary>
        /// Consecutive base lines are joined with one space, as in "a" and "b" giving "a b". When
        /// empty lines come between them, needSpace is cleared and the pending breaks are used
        /// instead: tokens TextContent a, Newline, Newline, TextContent b give "a" + one break +
        /// "b".
        /// </summary>
        private bool ParseUnindentedFoldedLines() {
            var needSpace = false;
            while (Token == Token.TextContent) {
                if (needSpace) { ScalarAppend(' '); }
                ScalarAppend(TokenText);
                NextRawToken();
                if (MatchRawToken(Token.Newline)) needSpace = true;
                if (ParseEmptyLines()) needSpace = false;
            }
            return Token != Token.Outdent;
        }
        /// <summary>
        /// Each Newline adds a pending break, and EmptyLine lengths feed _longestEmptyLine. Returns
        /// true only when at least one Newline was consumed.
        /// </summary>
        private bool ParseEmptyLines() {
            if (MatchRawToken(Token.EmptyLine)) _longestEmptyLine = Math.Max(_longestEmptyLine, TokenText.Length);
            int count = 0;
            while (MatchRawToken(Token.Newline)) {
                _lineBreaks.Append(NormalizedNewLine);
                count++;
                if (MatchRawToken(Token.EmptyLine)) _longestEmptyLine = Math.Max(_longestEmptyLine, TokenText.Length);
            }
            return count > 0;
        }

        /// <summary>
        /// Keeps breaks exactly: line text is appended as it is and every Newline becomes a pending
        /// break. EmptyLine tokens add no text, and any other token throws through InternalError.
        /// </summary>
        private bool ParseLiteral() {
            if (!MatchRawToken(Token.Literal)) return false;
            if (!ParseBreakComment()) return AddError("YA101");
            if (TraceTokens.TraceInfo) Trace.Indent();
            try {
                ScalarStart();
                ParseEmptyLines();
                if (!(_longestEmptyLine < _scanner.TokenSpan.Start.Column)) IssueWarning("YA120");
                while (Token != Token.Outdent) {
                    switch (Token) {
                        case Token.TextContent:
                            ScalarAppend(TokenText);
                            break;
                        case Token.Newline:
                            _lineBreaks.Append(NormalizedNewLine);
                            break;
                        case Token.EmptyLine:
                            break;
                        default:
                            return InternalError();
                    }
                    NextRawToken();
                }
                ScalarChomp();
                return true;
            } finally {
                if (TraceTokens.TraceInfo) Trace.Unindent();
            }
        }

        /// <summary>
        /// Pending breaks at this point are the trailing breaks. Strip drops them, keep appends
        /// them all, and clip appends one break, but only if the scalar is not empty. For "a" with
        /// two trailing breaks this gives "a", "a\n\n" and "a\n". The scalar is then reported and
        /// the closing Outdent must follow, or the method throws.
        /// </summary>
        private void ScalarChomp() {
            switch (_scanner.Chomping) {
                case '-': // Strip -- ignore all whitespace at the end
                    break;
                case '+': // keep keep all trailing newlines
                    _scalarBuilder.Append(_lineBreaks.ToString());
                    break;
                case ' ': // Clip -- all trailing empty lines to one empty line DEFAULT
                  if (_scalarBuilder.Length != 0) _scalarBuilder.Append(NormalizedNewLine);
                    break;
                case ',': // odd nonspecific behavior
                    break;
            }
            OnScalar(_scalarBuilder.ToString());
            if (!MatchToken(Token.Outdent)) InternalError("Missing Outdent");
        }
        /// <summary>
        /// Must run before each block scalar, because the builders and _longestEmptyLine are shared
        /// fields.
        /// </summary>
        private void ScalarStart() {
            _scalarBuilder.Length = 0;
            _lineBreaks.Length = 0;
            _longestEmptyLine = 0;
            _scalarStart = _scanner.TokenSpan.Start;
        }
        /// <summary>
        /// Breaks reach the scalar only when content follows them, so trailing breaks stay in
        /// _lineBreaks for ScalarChomp.
        /// </summary>
        private void ScalarAppend<T>(T content) {
            if (_lineBreaks.Length > 0) {
                _scalarBuilder.Append(_lineBreaks.ToString());
                _lineBreaks.Length = 0;
            }
            _scalarBuilder.Append(content);
        }
        /// <summary>
        /// Uses raw matching so the line break after the block header is seen rather than skipped.
        /// </summary>
        private bool ParseBreakComment() {
            MatchRawToken(Token.Comment);
            return MatchRawToken(Token.Newline);
        }
        private bool ParseBlockCollection() {
            return ParseBlockSequence() || ParseBlockMapping();
        }
        /// <summary>
        /// Accepts only "\n", "\r\n" or "\r"; any other value throws ArgumentException.
        /// </summary>
        public string NormalizedNewLine { get { return _normalizedNewLine; }
            set {
                switch (value) {
                    case "\n":
                    case "\r\n":
                    case "\r":
                        _normalizedNewLine = value;
                        break;
                    default:
                        throw new ArgumentException("Unsupported newline type", value);
                }
            }
        }
        /// <summary>
        /// OnDirectivesEnd runs before "---" is consumed, while that marker is still the current
        /// token.
        /// </summary>
        private bool ParseDirectivesEnd() {
            if (Token != Token.DirectivesEnd) return false;
            OnDirectivesEnd();
            return MatchToken(Token.DirectivesEnd);
        }
        private bool ParseDocumentEnd() {
            return MatchToken(Token.DocumentEnd);
        }
        private bool ParseDocumentSuffix() {
            return ParseDocumentEnd();
        }
        /// <summary>
        /// At the end of a document, only the %YAML flag and the tag cache are reset; the handle
        /// map carries into the next document.
        /// </summary>
        private bool ParseBareDocument() {
            if (!ParseBlockNode()) return false;
            OnDocumentEnd();
            _yamlVersionSetThisDocument = false;
            _tagCache.Clear();
            return true;
        }
        /// <summary>
        /// Always succeeds, reporting an empty scalar as the document's content.
        /// </summary>
        private bool ParseEmptyDocument() {
            if (!ParseEmptyScalar()) return false;
            OnDocumentEnd();
            _yamlVersionSetThisDocument = false;
            _tagCache.Clear();
            return true;
        }
        /// <summary>
        /// A "---" marker followed by a node, or by nothing, which gives an empty document.
        /// </summary>
        private bool ParseExplicitDocument() {
            return ParseDirectivesEnd() && (ParseBareDocument() || ParseEmptyDocument());
        }
        /// <summary>
        /// Every directive is processed, and then a "---" must follow; without one the method
        /// returns false.
        /// </summary>
        private bool ParseDirectivesDocument() {
            if (Token != Token.Directive) return false;
            while (ParseDirective()) {
            }
            return ParseExplicitDocument();
        }
        private bool ParseDirective() {
            if (Token == Token.Directive) {
                OnDirective(TokenText);
                NextToken();
                return true;
            }
            return false;
        }
        private bool ParseAnyDocument() {
            return ParseDirectivesDocument() || ParseExplicitDocument() || ParseBareDocument();
        }
        /// <summary>
        /// Returns false when no document was parsed. The first call accepts any form. Later calls
        /// either consume one or more "..." markers and then accept any form, or require "---". For
        /// "a\n---\nb", the first call parses "a" as a bare document and the second call takes the
        /// explicit path.
        /// </summary>
        public bool ParseDocument() {
            if (_firstDocumentInStream) {
                _firstDocumentInStream = false;
                return ParseAnyDocument();
            }
            if (ParseDocumentSuffix()) {
                while (ParseDocumentSuffix()) {
                }
                return ParseAnyDocument();
            }
            return ParseExplicitDocument();
        }
        /// <summary>
        /// Consumes the token only when it matches; NextToken then skips layout tokens.
        /// </summary>
        private bool MatchToken(Token expected) {
            if (Token == expected) {
                NextToken();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Raw variant: consumes only when the token matches and keeps newlines and empty lines for
        /// the next read.
        /// </summary>
        private bool MatchRawToken(Token expected) {
            if (Token == expected) {
                NextRawToken();
                return true;
            }
            return false;
        }
        /// <summary>
        /// The loop reads the next raw token first, so the opening quote or PlainScalar token adds
        /// no text. lineCount counts consecutive Newlines: a single break between texts becomes a
        /// space, and n breaks become n-1 line breaks. So a, Newline, b gives "a b", and a,
        /// Newline, Newline, b gives "a\nb".
        /// </summary>
        private bool ParseFlowScalar(Token end) {
            var tokenStart = _scanner.TokenStart;
            var lineCount = 0;
            var sb = new StringBuilder();
            if (TraceTokens.TraceInfo) Trace.Indent();
            try {
                var unterminated = false;
                while (!unterminated) {
                    switch (NextRawToken()) {
                        case Token.Outdent:
                            unterminated = true;
                            break;
                        case Token.InconsistentIndent:
                        case Token.Unexpected:
                        case Token.NoOp:
                        case Token.EmptyLine:
                        case Token.IndentSpaces:
                        case Token.LeadingWhiteSpace:
                        case Token.PlainScalar:
                            // Tokens that only occur outside a flow scalar end parsing with an
                            // exception.
                            return InternalError();
                        case Token.TextContent:
                        case Token.Escape:
                            if (lineCount == 1) sb.Append(' ');
                            lineCount = 0;
                            sb.Append(TokenText);
                            break;
                        case Token.Newline:
                            if (lineCount != 0) {
                                sb.Append(NormalizedNewLine);
                            }
                            lineCount++;
                            break;
                        case Token.EscapeWhiteSpace:
                        case Token.EscapedLineBreak:
                            break;
                        // Here a comment is consumed and then the expected end token must follow.
                        // A different closer, or an Outdent, marks the scalar unterminated, which
                        // reports YA124 for plain or YA109 for quoted scalars, spanning from the
                        // scalar's start.
                        case Token.Comment:
                        case Token.PlainEnd:
                        case Token.DoubleQuote:
                        case Token.SingleQuote:
                            MatchToken(Token.Comment);
                            if (!MatchToken(end)) {
                                unterminated = true;
                                break;
                            }
                            // A quoted scalar gets a trailing space when a line break came just
                            // before its closing quote. Plain scalars are trimmed instead.
                            if (lineCount != 0 && end != Token.PlainEnd) sb.Append(" ");
                            if (end == Token.PlainEnd) OnScalar(sb.ToString().Trim());
                            else OnScalar(sb.ToString());
                            return true;
                        default:
                            return InternalError();
                    }
                }
                return AddError(end == Token.PlainEnd ? "YA124" : "YA109", new SourceSpan(tokenStart, _scanner.TokenStart));
            } finally {
                if (TraceTokens.TraceInfo) Trace.Unindent();
            }
        }
        /// <summary>
        /// Reads comma-separated entries until "}". A missing brace reports YA113 over the mapping
        /// and YA114 on the token found instead. OnEndMapping fires either way.
        /// </summary>
        private bool ParseFlowMapping() {
            if (Token != Token.OpenBrace) return false;
            var openSpan = _scanner.TokenSpan;
            OnStartMapping();
            NextToken();
            while (ParseFlowMapEntry()) if (!MatchToken(Token.Comma)) break;
            if (!MatchToken(Token.CloseBrace)) {
                AddError("YA113", new SourceSpan(openSpan.Start, _scanner.TokenEnd));
                AddError("YA114", _scanner.TokenSpan);
            }
            OnEndMapping();
            return true;
        }
        /// <summary>
        /// A "}" ends the entry loop, so "{}" and a trailing comma are accepted. "?" starts an
        /// explicit entry; otherwise an optional implicit-key marker is consumed.
        /// </summary>
        private bool ParseFlowMapEntry() {
            if (Token == Token.CloseBrace) return false;
            if (MatchToken(Token.FlowKeyIndicator)) return ParseFlowMapExplicitEntry();
            MatchToken(Token.ImplicitKey);
            return ParseFlowMapEntryGuts();
        }
        /// <summary>
        /// When nothing follows "?", both the key and the value are reported as empty scalars, so
        /// "{ ? }" yields two empty scalars.
        /// </summary>
        private bool ParseFlowMapExplicitEntry() {
            if (!ParseFlowMapEntryGuts()) {
                ParseEmptyScalar();
                ParseEmptyScalar();
            }
            return true;
        }
        /// <summary>
        /// Key properties come first, then an empty-key ": value" form is tried. Otherwise the key
        /// is parsed as bracketed, quoted or plain content, its properties are read again, and the
        /// value follows, or an empty scalar when there is none.
        /// </summary>
        private bool ParseFlowMapEntryGuts() {
            ParseProperties();
            if (ParseFlowMapEmptyKeyEntry()) return true;
            if (!ParseFlowJsonContent() && !ParseFlowYamlNode()) return false;
            ParseProperties();
            return ParseFlowMapValue() || ParseEmptyScalar();
        }
        /// <summary>
        /// Reports an empty key. The value after ":" may itself be empty.
        /// </summary>
        private bool ParseFlowMapEmptyKeyEntry() {
            if (Token != Token.ValueIndicator) return false;
            ParseEmptyScalar();
            ParseFlowMapValue();
            return true;
        }
        /// <summary>
        /// A ":" with no node after it gives an empty value.
        /// </summary>
        private bool ParseFlowMapValue() {
            if (!MatchToken(Token.ValueIndicator)) return false;
            if (!ParseFlowNode()) ParseEmptyScalar();
            return true;
        }
        /// <summary>
        /// Tries a key with a value, then an empty key, in that order.
        /// </summary>
        private bool ParseFlowPairEntry() {
            return
                ParseFlowPairYamlKeyEntry() ||
                ParseFlowMapEmptyKeyEntry() ||
                ParseFlowPairJsonKeyEntry();
        }
        private bool ParseFlowPairYamlKeyEntry() {
            return ParseImplicitYamlKey() && ParseFlowMapValue();
        }
        private bool ParseFlowPairJsonKeyEntry() {
            return ParseImplicitJsonKey() && ParseFlowMapValue();
        }
        private bool ParseImplicitYamlKey() {
            if (!MatchToken(Token.ImplicitKey)) return false;
            return ParseFlowJsonNode() || ParseFlowYamlNode();
        }
        private bool ParseImplicitJsonKey() {
            if (!MatchToken(Token.ImplicitKey)) return false;
            return ParseFlowJsonNode() || ParseFlowYamlNode();
        }
        private bool ParseFlowYamlContent() {
            return ParsePlain();
        }
        /// <summary>
        /// Dispatches on the opening token. An implicit key here is parsed in place as a key/value
        /// pair.
        /// </summary>
        private bool ParseFlowJsonContent() {
            switch (Token) {
                case Token.OpenBracket:
                    return ParseFlowSequence();
                case Token.OpenBrace:
                    return ParseFlowMapping();
                case Token.SingleQuote:
                    return ParseSingleQuoted();
                case Token.DoubleQuote:
                    return ParseDoubleQuoted();
                case Token.ImplicitKey:
                    return ParseFlowPairYamlKeyEntry();
            }
            return false;
        }
        private bool ParseFlowContent() {
            return ParseFlowYamlContent() || ParseFlowJsonContent();
        }
        /// <summary>
        /// Accepts an alias, a plain scalar, or properties followed by a plain scalar or an empty
        /// node.
        /// </summary>
        private bool ParseFlowYamlNode() {
            return ParseAliasNode() ||
                ParseFlowYamlContent() ||
                ParseProperties() && (ParseFlowYamlContent() || ParseEmptyNode());
        }
        private bool ParseFlowJsonNode() {
            ParseProperties();
            return ParseFlowJsonContent();
        }
        /// <summary>
        /// Properties with no content give an empty scalar carrying those properties. For example,
        /// a lone "!!str" before a "," yields an empty scalar.
        /// </summary>
        private bool ParseFlowNode() {
            return
                ParseAliasNode() ||
                ParseFlowContent() ||
                ParseProperties() && (ParseFlowContent() || ParseEmptyScalar());
        }

        /// <summary>
        /// Reports YA100 and then throws InvalidOperationException. It is typed bool so callers can
        /// write "return InternalError()", but it never returns.
        /// </summary>
        private bool InternalError(string message) {
            AddError("YA100");
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Internal YamlParser error: {0}", message));
        }
        private bool InternalError() {
            return InternalError("Unexpected state");
        }
    }
}
