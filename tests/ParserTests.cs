/*
 * Checks the YAML parser by comparing the flat list of event strings it gives against expected
 * lists. In these lists, braces and brackets open and close mappings and sequences, "&" and "*"
 * mark anchors and aliases, "=?" comes before an untagged scalar, "=" plus a tag comes before a
 * tagged one, and "..." ends the stream. Input comes from in-memory strings, from temporary files
 * read through the default script engine, or from a content provider that yields one byte per
 * read. Errors are checked both as thrown exceptions and as codes gathered by an error sink, in
 * which case parsing still runs to the end.
 */
namespace CymeDex.Yaml.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Microsoft.Scripting;
    using Xunit;

    public class ParserTests
    {
        /// <summary>Runs test on a temporary file that holds text, read through the engine.</summary>
        static void WithFile(string text, Action<string, EventLog> test)
        {
            // The temp file is created empty and filled below; the finally block deletes it even
            // when the test's assertions throw.
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, text);
                var parser = new EventLog();
                // The source is bound before the callback runs, so the callback only has to call
                // ParseAll and may use the path in its checks.
                parser.SetSource(YamlLanguage.DefaultScriptEngine.CreateScriptSourceFromFile(path));
                test(path, parser);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Parse_Document_RaisesEventsInOrder()
        {
            // The literal block must keep its line breaks ("line1\nline2\n"), while the folded one
            // joins its lines with a space ("a b\n"); the !!str shorthand must expand to the full
            // core-schema tag.
            var parser = new EventLog(
                "%YAML 1.2\n---\nname: &n demo\ncopy: *n\nlist:\n  - !!str 12\n  - [x, 'y']\n" +
                "lit: |\n  line1\n  line2\nfold: >\n  a\n  b\n");

            Assert.Equal(new[] {
                "{", "=? name", "&n", "=? demo", "=? copy", "*n",
                "=? list", "[", "=tag:yaml.org,2002:str 12", "[", "=? x", "=? y", "]", "]",
                "=? lit", "=? line1\nline2\n", "=? fold", "=? a b\n", "}", "..." }, parser.ParseAll());
            // The version from the %YAML directive stays readable after parsing.
            Assert.Equal("1.2", parser.YamlVersion);
        }

        [Fact]
        public void SyntaxError_ThrowsWithItsMessage()
        {
            var error = Assert.Throws<YamlSyntaxErrorException>(() => EventLog.Parse("a: [1, 2\n"));

            Assert.Equal("Flow collection is not closed  (YA113)", error.Message);
            Assert.Equal(113, error.ErrorCode);
        }

        [Fact]
        public void SyntaxError_GoesToCallersErrorSink()
        {
            var sink = new CollectingErrorSink();

            // With a sink supplied, the unclosed bracket is reported instead of thrown, a second
            // code follows it, and the event list still ends with "...".
            var events = EventLog.Parse("a: [1, 2\n", sink);

            Assert.Equal(new[] { "YA113", "YA115" }, sink.Codes);
            Assert.Equal("...", events.Last());
        }

        [Fact]
        public void File_LongerThanTheBuffer_IsReadWhole()
        {
            var text = new StringBuilder("items:\n");
            // One key for "items" plus a key and a value for each of the 3000 entries gives 1 + 2
            // × 3000 = 6001 scalars, and the last value must come back intact after many refills.
            for (int i = 0; i < 3000; i++)
                text.AppendFormat("  - key{0}: \"value number {0} with some text\"\n", i);
            WithFile(text.ToString(), (path, parser) =>
            {
                var scalars = EventLog.Scalars(parser.ParseAll());

                Assert.Equal(6001, scalars.Count);
                Assert.Equal("value number 2999 with some text", scalars.Last());
            });
        }

        [Fact]
        public void File_WithLinesLongerThanTheLookahead_IsReadWhole()
        {
            // Each 2000-character scalar fills one line, so its end lies well past the first
            // characters read; all 30 must come back unchanged.
            var line = new string('x', 2000);
            WithFile(string.Concat(Enumerable.Repeat("- " + line + "\n", 30)), (path, parser) =>
                Assert.Equal(Enumerable.Repeat(line, 30), EventLog.Scalars(parser.ParseAll())));
        }

        /// <summary>A stream that hands out one byte a read, as a pipe or a socket may.</summary>
        class TrickleStream : MemoryStream
        {
            public TrickleStream(string text) : base(Encoding.UTF8.GetBytes(text)) { }
            /// <summary>
            /// Count is ignored and the base is asked for one byte, so every call returns at most
            /// one byte and the reader has to keep calling until it gets 0.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, 1); }
        }

        class TrickleContent : StreamContentProvider
        {
            readonly string _text;
            public TrickleContent(string text) { _text = text; }
            /// <summary>
            /// A fresh stream on each call, so every request for the content starts again from the
            /// first byte.
            /// </summary>
            public override Stream GetStream() { return new TrickleStream(_text); }
        }

        [Fact]
        public void Source_ReadInPieces_LooksAheadPastTheFilledPart()
        {
            var parser = new EventLog();
            parser.SetSource(YamlLanguage.DefaultScriptEngine.CreateScriptSource(
                new TrickleContent("url: http://x.org\n"), "trickle.yaml", Encoding.UTF8));

            // The colon inside the value is followed by a non-space, so it stays part of the
            // scalar; with one byte per read, telling this apart means looking past what has been
            // filled so far.
            Assert.Equal(new[] { "{", "=? url", "=? http://x.org", "}", "..." }, parser.ParseAll());
        }

        [Fact]
        public void SyntaxError_InFile_NamesItsPath()
        {
            WithFile("a: [1\n", (path, parser) =>
                Assert.Equal(path, Assert.Throws<YamlSyntaxErrorException>(() => parser.ParseAll()).SourcePath));
        }

        [Fact]
        public void Alias_FollowedBySpace_EndsBeforeTheNextKey()
        {
            // The space after *a has to end the alias name, so z on the next line is read as
            // another key of the same mapping.
            var events = EventLog.Parse("x: &a v\ny: *a \nz: 1\n");

            Assert.Equal(new[] { "{", "=? x", "&a", "=? v", "=? y", "*a", "=? z", "=? 1", "}", "..." }, events);
        }

        [Fact]
        public void FlowCollection_WithACommentLine()
        {
            // A comment line inside a flow sequence gives no event.
            Assert.Equal(new[] { "[", "=? a", "]", "..." }, EventLog.Parse("[a\n# note\n]\n"));
        }

        [Fact]
        public void DoubleQuotedKey_WithEscapedBackslashes()
        {
            // The C# literal yields the YAML text "c:\\dir\\": v, whose escapes unfold to the key
            // c:\dir\.
            Assert.Equal(new[] { "{", "=? c:\\dir\\", "=? v", "}", "..." }, EventLog.Parse("\"c:\\\\dir\\\\\": v\n"));
        }

        [Fact]
        public void TagDirectives_ResolveAndCheckHandles()
        {
            // The !e! handle expands to the prefix that %TAG declared, so the tag is that prefix
            // followed by foo.
            Assert.Equal("=tag:example.com,2000:foo bar",
                EventLog.Parse("%TAG !e! tag:example.com,2000:\n--- !e!foo bar\n")[0]);

            // A handle containing an underscore is refused, and with no sink the parser throws
            // code 306.
            var error = Assert.Throws<YamlSyntaxErrorException>(() => EventLog.Parse("%TAG !a_! tag:x.com,2000:\n--- a\n"));
            Assert.Equal(306, error.ErrorCode);

            var sink = new CollectingErrorSink();
            // Declaring the same handle twice goes to the sink as 305, and the second prefix is
            // the one that takes effect.
            var events = EventLog.Parse("%TAG !e! tag:x.com,2000:\n%TAG !e! tag:y.com,2000:\n--- !e!z a\n", sink);
            Assert.Equal(new[] { "YA305" }, sink.Codes);
            Assert.Equal(new[] { "=tag:y.com,2000:z a", "..." }, events);
        }

        [Fact]
        public void File_ThroughLanguage_GivesItsSourceUnit()
        {
            WithFile("- a\n- b\n", (path, parser) =>
            {
                Assert.Equal(new[] { "[", "=? a", "=? b", "]", "..." }, parser.ParseAll());
                // SourceUnitFromFile keeps the path it was given.
                Assert.Equal(path, YamlLanguage.SourceUnitFromFile(path).Path);
            });
        }
    }
}
