using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Hosting.Providers;
using System;
using System.Linq;

namespace CymeDex.Yaml
{
    [CLSCompliant(false)]
    public abstract class Scanner : Utility, IDisposable
    {
        #region Constructors and state
        private SourceLocation _tokenStart, _tokenEnd;
        private SourceLocation _lineStart;
        private System.IO.TextReader _reader;
        private char[] _buffer;
        private bool _eof;
        private int _position, _filledCount, _bufferPositionInStream;
        private SourceUnit _sourceUnit;
        private string _path = "<unknown>";
        private string _tokenText;

        /// <summary>
        /// Number of characters kept behind the cursor when the buffer slides. The buffer grows to
        /// 1024 + 8192 = 9216 before each refill, and further while a token is longer than that.
        /// </summary>
        private int _lookaheadSize = 1024;
        private int _bufferSize = 8192;

        private ErrorSink _errorSink = new DefaultErrorSink();

        protected Scanner()
        {
        }

        #endregion

        #region Initialization

        internal SourceUnit SourceUnit
        {
            get { return _sourceUnit; }
            set
            {
                Reset();
                _sourceUnit = value;
            }
        }

        public void SetSource(ScriptSource scriptSource)
        {
            SetSource(HostingHelpers.GetSourceUnit(scriptSource));
        }

        internal void SetSource(SourceUnit sourceUnit)
        {
            SourceUnit = sourceUnit;
            BeginScan();
            // Reset leaves _eof true, which would stop ReadMore from ever reading, so it is
            // cleared after BeginScan has opened and primed the reader.
            _eof = false;
        }

        public void SetSource(string text)
        {
            SetSource(YamlLanguage.DefaultScriptEngine.CreateScriptSourceFromString(text));
            // Replaces the reader-backed buffer that BeginScan just opened with the string itself.
            // The array is exactly the text length, _eof stays true, and reads past the end yield
            // '\0'.
            FillBuffer(text);
        }

        #endregion

        #region Position management

        /// <summary>
        /// Get the starting location of the most recent token returned by ReadToken
        /// </summary>
        public SourceLocation TokenStart { get { return _tokenStart; } }

        /// <summary>
        /// Get the ending location of the most recent token returned by ReadToken
        /// </summary>
        public SourceLocation TokenEnd { get { return _tokenEnd; } }

        /// <summary>
        /// Get the starting location of the most recently scanned line
        /// </summary>
        public SourceLocation LineStart { get { return _lineStart; } }

        /// <summary>
        /// Get the current reader location.  Tokens that are being accumulated,
        /// but have not yet been returned by ReadToken, will be returned as part
        /// of the parser text.  e.g. Literals
        /// </summary>
        public SourceLocation CurrentLocation
        {
            get
            {
                // Column is the distance from the line start plus one. A line starting at stream
                // index 100 with the cursor at 104 gives column 5. The line number changes only in
                // SkipEOL.
                return new SourceLocation(_bufferPositionInStream + _position,
                    _lineStart.Line,
                    _bufferPositionInStream + _position - _lineStart.Index + 1);
            }
        }

        #endregion

        #region Buffer Management

        /// <summary>
        /// Slides the buffer left by distance, dropping the oldest characters while keeping stream
        /// offsets consistent. For example, at _position 9000 with 1024 lookahead, ReadMore passes
        /// 7976, leaving _position at 1024 and adding 7976 to _bufferPositionInStream. Distance
        /// must not exceed _position.
        /// </summary>
        private void AdvanceBuffer(int distance)
        {
            if (distance == 0) return;

            System.Diagnostics.Debug.Assert(distance > 0);

            char check = _buffer[_position - 1];

            Array.Copy(_buffer, distance, _buffer, 0, _filledCount - distance);
            _filledCount -= distance;
            _position -= distance;
            _bufferPositionInStream += distance;

            // The character just before the cursor must survive the shift unchanged, or the buffer
            // arithmetic is inconsistent.
            if (check != _buffer[_position - 1]) throw new Exception("Internal error in Scanner");

            // Zeroing the unfilled tail matters because Peek bounds-checks against the buffer
            // length rather than _filledCount, so past the data it must see '\0', which IsBreak
            // treats as end of input.
            Array.Clear(_buffer, _filledCount, _buffer.Length - _filledCount);
        }

        private void GrowBuffer(int size)
        {
            if (_buffer.Length < size)
            {
                Array.Resize(ref _buffer, size);
            }
        }

        /// <summary>
        /// Read source from current position to end of buffer
        /// </summary>
        private void ReadSource()
        {
            if (_reader != null)
            {
                int left = _buffer.Length - _filledCount;
                int read = _reader.Read(_buffer, _filledCount, left);
                // A zero-length read is the only end-of-input signal. The reader is released at
                // once, and later ReadSource calls do nothing.
                if (read == 0)
                {
                    _eof = true;
                    _reader.Dispose();
                    _reader = null;
                }
                _filledCount += read;
            }
        }

        /// <summary>
        /// With no reader left, nothing more can arrive, so '\0' signals end of input.
        /// </summary>
        private char ReadMore(int offset)
        {
            if (_reader == null)
            {
                return '\x0';
            }

            if (offset > _lookaheadSize)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "too large");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", offset, "must be positive");
            }

            // we may retain from 0 to all of the offset, but we'll always advance
            ReadMore();

            return _buffer[_position + offset];
        }

        private void ReadMore()
        {
            if (!_eof)
            {
                // Grow buffer to retain maxLookahead characters
                GrowBuffer(_lookaheadSize + _bufferSize);

                // Advance to retain the lookahead characters and the current token from its start,
                // whose text and rolled-back scans still need it; a long token grows the buffer.
                int distance = Math.Max(0, Math.Min(_position - _lookaheadSize, _tokenStart.Index - _bufferPositionInStream));
                GrowBuffer(_filledCount - distance + _bufferSize);
                AdvanceBuffer(distance);

                // read more data
                ReadSource();
            }
        }

        #endregion

        #region Tokenization support

        /// <summary>
        /// Returns a SourceSpan representing the location of the most recent token returned by ReadToken.
        /// </summary>
        public SourceSpan TokenSpan { get { return new SourceSpan(TokenStart, TokenEnd); } }

        protected static bool IsBreak(char ch)
        {
            switch (ch)
            {
                case '\r':
                case '\n':
                // '\0' marks end of input and unread buffer space, so it counts as a line end.
                case '\x0':
                    return true;
                default:
                    return false;
            }
        }

        protected char Peek()
        {
            return _position < _buffer.Length
                ? _buffer[_position]
                : '\x0';
        }

        protected string PeekLine()
        {
            using (SaveOffset())
            {
                char ch;
                var s = new System.Text.StringBuilder();
                while (!IsBreak(ch = Read()))
                {
                    if (ch == '\x0')
                    {
                        break;
                    }
                    s.Append(ch);
                }

                return s.ToString();
            }
        }

        protected char Peek(int offset)
        {
            var index = _position + offset;
            // Past the filled data more input may still come, so that case reads on.
            return index < _filledCount
                ? _buffer[index]
                : index > 0
                    ? ReadMore(offset)
                    : '\x0';
        }


        /// <summary>
        /// Call to report a Token-specific error.  Tokens will
        /// always extend from TokenStart to TokenEnd, default is
        /// the current token.
        /// </summary>
        internal void TokenError(string id, params object[] args)
        {
            AddError(id, new SourceSpan(this.TokenStart, this.TokenEnd), Severity.Error, args);
        }

        protected void AddError(SourceLocation location, string id, params object[] args)
        {
            AddError(id, new SourceSpan(location, this.TokenEnd), Severity.Error, args);
        }

        /// <summary>
        /// These overloads first close the token at the cursor, so the reported span runs from
        /// TokenStart to here. TokenError keeps the existing TokenEnd instead.
        /// </summary>
        internal void AddError(string id, params object[] args)
        {
            EndToken();
            AddError(id, this.TokenSpan, Severity.Error, args);
        }

        internal void AddError(Severity severity, string id, params object[] args)
        {
            EndToken();
            AddError(id, this.TokenSpan, severity, args);
        }

        internal void AddError(string id, SourceSpan span, Severity severity, params object[] args)
        {
            int errorCode = GetCodeForError(id);
            var message = GetMessageForError(id, args);

            _errorSink.Add(message, this.Path, id, "", span, errorCode, severity);
        }

        #endregion

        #region Grammar support

        /// <summary>
        /// Absolute index in the stream, unaffected by buffer shifts.
        /// </summary>
        protected int Offset
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _position + _bufferPositionInStream; }
        }

        protected short CurrentIndent
        {
            // Column is 1-based, so a token in column 1 has indent 0.
            [System.Diagnostics.DebuggerStepThrough]
            get { return (short)(TokenStart.Column - 1); }
        }
        
        public ErrorSink ErrorSink
        {
            get { return _errorSink; }
            set
            {
                // A sink is always required; replace it rather than clearing it.
                if (value == null) throw new ArgumentNullException("value");
                _errorSink = value;
            }
        }

        public string Path
        {
            get { return _sourceUnit != null && _sourceUnit.Path != null ? _sourceUnit.Path : _path; }
        }

        /// <summary>
        /// Advance the current position by one character.  This
        /// has the effect of discarding the most-recently-read character.
        /// </summary>
        private void Advance()
        {
            // Refill once the cursor reaches the end of the valid data, not the end of the array.
            if (++_position >= _filledCount)
            {
                ReadMore();
            }
        }

        /// <summary>
        /// Read a single character from the current position and move
        /// the current position forward by one.
        /// </summary>
        /// <returns>The character in the current position</returns>
        protected char Read()
        {
            char c = Peek();
            // Read never moves past '\r', '\n' or '\0': it returns the break but leaves the cursor
            // on it, so loops built on Read stop at line ends and only SkipEOL crosses a line.
            if (!IsBreak(c)) Advance();
            return c;
        }

        protected bool Read(char ch)
        {
            if (Peek() == ch)
            {
                Read();
                return true;
            }
            else
                return false;
        }

        protected bool Read(string expected)
        {
            using (var p = this.SaveOffset())
            {
                for (int i = 0; i < expected.Length; i++)
                    if (Read() != expected[i])
                        return false;

                // Only a full match commits; any early return leaves the transaction uncommitted,
                // so the position rolls back.
                return p.Commit();
            }
        }
        
        protected char ReadLine()
        {
            while (!IsBreak(Peek()))
                Read();

            return Peek();
        }

        protected bool AtEndOfLine
        {
            get { return IsBreak(this.Peek()); }
        }

        protected char PreviousChar
        {
            // '\0' at the buffer start stops the BackOver loops there.
            get { return _position == 0 ? '\x0' : _buffer[_position - 1]; }
        }

        /// <summary>
        /// Text of the most recently-read token
        /// </summary>
        public string TokenText
        {
            get
            {
                if (_tokenText != null) return _tokenText;

                // Buffer-relative slice, valid only while the token start has not been shifted
                // out. A value assigned through the setter overrides the slice until the next
                // BeginScan.
                int index = TokenStart.Index - _bufferPositionInStream;
                int count = TokenEnd.Index - TokenStart.Index;

                return new string(_buffer, index, count);
            }

            set
            {
                _tokenText = value;
            }
        }

        /// <summary>
        /// The buffer and reader are created only on the first scan after a Reset. Each call starts
        /// a token at the cursor and leaves TokenEnd invalid until EndToken.
        /// </summary>
        protected void BeginScan()
        {
            if (_buffer == null)
            {
                _buffer = new char[_lookaheadSize];
                _reader = _sourceUnit.GetReader();
                ReadSource();
            }

            _tokenText = null;
            _tokenStart = CurrentLocation;
            _tokenEnd = SourceLocation.Invalid;
        }

        private void Back()
        {
            _position--;
        }

        protected int ReadSpaces()
        {
            char ch;
            int c = 0;
            do
            {
                ch = Read();
                c++;
            } while (ch == ' ');
            // Read stays on a line break, so only another character is stepped back over.
            if (!IsBreak(ch)) Back();
            // c also counts the character that ended the run, so one is subtracted.
            return c - 1;
        }

        protected int ReadSpacesAndTabs()
        {
            int c = 0;
            bool shouldContinue = true;
            while (shouldContinue)
                switch (this.Peek())
                {
                    case ' ':
                    case '\t': 
                        this.Read(); 
                        c++; 
                        break;
                    default: 
                        shouldContinue = false;
                        break;
                }
            
            return c;
        }

        protected int BackOverSpacesAndTabs()
        {
            int c = 0;
            while (PreviousChar == ' ' || PreviousChar == '\t')
            {
                Back();
                c++;
            }
            return c;
        }

        protected int BackOverSpacesOnly()
        {
            int c = 0;
            while (PreviousChar == ' ')
            {
                Back();
                c++;
            }
            return c;
        }
        /// <summary>
        /// Mark the end of the current token, which will have previously
        /// started at the TokenStart location.
        /// </summary>
        /// <remarks>
        /// The values of TokenStart and TokenEnd will only be used
        /// by ReadToken within the context of _Currently Executing_
        /// Scanner routine.
        /// </remarks>
        protected void EndToken()
        {
            _tokenEnd = CurrentLocation;
        }

        /// <summary>
        /// Consumes exactly one line break, treating "\r\n" as one, then starts a new line at
        /// column 1 and fires OnLineStart. Anywhere else it throws.
        /// </summary>
        protected void SkipEOL()
        {
            SourceLocation current;

            int c = this.Peek();
            if (c != '\r' && c != '\n')
                throw new InvalidOperationException("Not a line break");

            Advance();

            if (c == '\r' && Peek() == '\n') Advance();

            current = CurrentLocation;
            _lineStart = new SourceLocation(current.Index, current.Line + 1, 1);
            System.Diagnostics.Debug.Assert(_lineStart == CurrentLocation);

            BeginLine();
        }


        /// <summary>
        /// Move the current position back by exactly count characters.
        /// </summary>
        /// <param name="count"></param>
        protected void Backup(int count)
        {
            // Refuses to move before the start of the current line.
            if (Offset - count < _lineStart.Index)
                throw new ArgumentOutOfRangeException("count", count, "can't backup over a line break");

            _position -= count;
        }

        protected void Skip(int count)
        {
            for (int i = 0; i < count; i++)
                Read();
        }

        protected int SkipSpacesAndTabs()
        {
            int start = Offset;
            while (IsSpaceOrTab(this.Peek()))
                this.Read();
            return Offset - start;
        }

        protected int SkipSpaces()
        {
            int start = Offset;
            while (this.Peek() == ' ')
                this.Read();
            return Offset - start;
        }

        protected static bool IsWhiteSpace(char ch)
        {
            switch (ch)
            {
                // Breaks and '\0' count as white space, so FinishWord stops at end of line or end
                // of input.
                case ' ': case '\t': case '\n': case '\r': case '\x0':
                    return true;
                default:
                    return false;
            }
        }

        protected void FinishWord()
        {
            char ch;
            while (!IsWhiteSpace(ch = Read())) { }
            if (!IsBreak(ch)) Back();
            EndToken();
        }

        protected static bool IsSpaceOrTab(char ch)
        {
            return ch == ' ' || ch == '\t';
        }

        protected void AdvanceTo(char[] terminators)
        {
            // Read never crosses a line break, so the line's end stops the loop too.
            while (!terminators.Contains(this.Peek()) && !IsBreak(this.Peek()))
                this.Read();
        }

        protected void AdvanceOver(char[] allowable, int maxCount)
        {
            char c;
            int count = 0;

            do
            {
                c = Read();
                count++;
            } while (allowable.Contains(c) && (count <= maxCount));

            if (!IsBreak(c)) Back();
        }

        protected int TokenLength
        {
            get { return _tokenEnd.Index - _tokenStart.Index; }
        }

        protected internal string DebugLookahead
        {
            get
            {
                var result = this.PeekString(32);
                return Utility.VisibleSpacing(result);
            }
        }
        
        /// <summary>
        /// For debugging only
        /// </summary>
        internal string DebugToken
        {
            get
            {
                int index = TokenStart.Index - _bufferPositionInStream;
                int count = CurrentLocation.Index - TokenStart.Index;

                return Utility.VisibleSpacing(new string(_buffer, index, count));
            }        
        }

        protected bool Match(string literal)
        {
            // The outer transaction restores the position even when Read(literal) commits, so
            // Match only tests and never consumes.
            using (SaveOffset())
                return Read(literal);
        }

        protected bool Match(char literal)
        {
            if (Peek() == literal)
            {
                Read();
                return true;
            }
            return false;
        }
        #endregion

        #region Initialization convenience

        protected void FillBuffer(string source)
        {
            FillBuffer(source, SourceLocation.MinValue);
        }

        /// <summary>
        /// location lets line and index numbering start somewhere other than the beginning, and
        /// becomes the first line start.
        /// </summary>
        protected void FillBuffer(string source, SourceLocation location)
        {
            if (source == null) throw new ArgumentNullException("source");

            Reset();
            _lineStart = location;
            _buffer = source.ToCharArray();
            _filledCount = source.Length;
        }

        private void Reset()
        {
            if (_reader != null) _reader.Dispose();
            _reader = null;
            _buffer = null;
            _eof = true;
            _position = _filledCount = _bufferPositionInStream = 0;
            _lineStart = SourceLocation.MinValue;
            _tokenStart = _tokenEnd = SourceLocation.Invalid;
        }

        #endregion
        
        #region Trigger Methods

        protected virtual void OnLineStart() { }

		private void BeginLine() {
            OnLineStart();
        }
        #endregion

        protected string PeekString(int length)
        {
            // Clamps to the characters already buffered and never reads further. Asking for 32
            // with 10 left gives 10.
            length = Math.Min(length, _filledCount - _position);
            return new string(_buffer, _position, length);
        }

        /// <summary>
        /// Return a disposable object which can be used to restore the scanner
        /// to its current position.
        /// </summary>
        /// <returns></returns>
        protected PositionTransaction SaveOffset()
        {
            return new PositionTransaction(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the reader is held; the buffer needs no release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_reader != null) _reader.Dispose();
            _reader = null;
        }

        #region Private types

        /// <summary>
        /// Saves only the stream offset of the cursor, so a rollback still lands on the same
        /// character after ReadMore has slid the buffer. Line start and token locations are not
        /// restored, so a rollback is only meaningful within the same line.
        /// </summary>
        protected sealed class PositionTransaction : IDisposable
        {
            private Scanner _scanner;
            private int _position;

            public PositionTransaction(Scanner scanner)
            {
                _scanner = scanner;
                _position = scanner.Offset;
            }

            /// <summary>
            /// Moves the restore point to the current position so Dispose keeps the progress. It
            /// always returns true so callers can return it directly.
            /// </summary>
            public bool Commit()
            {
                _position = _scanner.Offset;
                return true;
            }

            public void Dispose()
            {
                _scanner._position = _position - _scanner._bufferPositionInStream;
            }
        }

        /// <summary>
        /// Error Sink that throws
        /// </summary>
        private class DefaultErrorSink : ErrorSink
        {
            public DefaultErrorSink()
            {
            }

            /// <summary>
            /// Only Error and FatalError are raised, as YamlSyntaxErrorException. Warnings and
            /// other severities are silently dropped.
            /// </summary>
            public override void Add(SourceUnit source, string message, SourceSpan span, int errorCode, Severity severity)
            {
                if (severity == Severity.FatalError || severity == Severity.Error)
                {
                    throw new YamlSyntaxErrorException(message, source, span, errorCode, severity);
                }
            }

            public override void Add(string message, string path, string code, string line, SourceSpan span, int errorCode, Severity severity)
            {
                if (severity == Severity.FatalError || severity == Severity.Error)
                {
                    throw new YamlSyntaxErrorException(message, path, code, line, span, errorCode, severity);
                }
            }
        }

        #endregion
    }
}
