/*
 * Checks the YAML scanner's token stream and the protected read helpers that a subclass can call.
 * Tokens are pulled with NextToken until EndOfStream, and TokenText and TokenSpan are read after
 * each call because they describe the token just returned. A plain scalar shows up as PlainScalar,
 * TextContent and PlainEnd, and block structure shows as BlockMappingBegin and Outdent tokens with
 * empty text.
 */
namespace CymeDex.Yaml.Tests
{
    using System.Collections.Generic;
    using Xunit;

    public class ScannerTests
    {
        [Fact]
        public void Scan_MappingWithFlowSequence_GivesTokensAndSpans()
        {
            var scanner = new YamlScanner();
            scanner.SetSource("key: [a, \"b\"]\n");
            var tokens = new List<string>();
            var spans = new Dictionary<string, string>();
            for (var token = scanner.NextToken(); token != Token.EndOfStream; token = scanner.NextToken())
            {
                tokens.Add(token + " " + scanner.TokenText);
                // Spans are keyed by token text, so a later token with the same text overwrites an
                // earlier one; only texts that occur once are checked.
                spans[scanner.TokenText] = scanner.TokenSpan.ToString();
            }

            Assert.Equal(new[] {
                "BlockMappingBegin ", "ImplicitKey ", "PlainScalar ", "TextContent key", "PlainEnd ", "ValueIndicator :",
                "OpenBracket [", "PlainScalar ", "TextContent a", "PlainEnd ", "Comma ,",
                "DoubleQuote \"", "TextContent b", "DoubleQuote \"", "CloseBracket ]", "Newline \n", "Outdent " }, tokens);
            // Spans are one-based line and column, and the end is one past the last character:
            // "key" covers columns 1 to 3 and ends at 4, while "b" sits at column 11, after the
            // opening quote at 10.
            Assert.Equal("(1,1) - (1,4)", spans["key"]);
            Assert.Equal("(1,11) - (1,12)", spans["b"]);
        }

        /// <summary>A caller's scanner that runs the protected helpers.</summary>
        class HelperScanner : YamlScanner
        {
            public HelperScanner(string text) { SetSource(text); }
            public HelperScanner Spaces() { ReadSpaces(); return this; }
            public HelperScanner Word() { FinishWord(); return this; }
            /// <summary>
            /// The limit of 10 is larger than the input, so only the line break can stop
            /// AdvanceOver.
            /// </summary>
            public HelperScanner Over(char allowable) { AdvanceOver(new[] { allowable }, 10); return this; }
            public HelperScanner To(char terminator) { AdvanceTo(new[] { terminator }); return this; }
        }

        [Fact]
        public void Helpers_StopOnTheLineBreak()
        {
            Assert.Equal("ab", new HelperScanner("ab\n").Word().TokenText);
            Assert.Equal(3, new HelperScanner("  \n").Spaces().CurrentLocation.Column);
            Assert.Equal(3, new HelperScanner("aa\n").Over('a').CurrentLocation.Column);
            Assert.Equal(3, new HelperScanner("ab\n").To('#').CurrentLocation.Column);
        }
    }
}
