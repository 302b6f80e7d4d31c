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
            // EndOfStream itself is not recorded.
            for (var token = scanner.NextToken(); token != Token.EndOfStream; token = scanner.NextToken())
            {
                tokens.Add(token + " " + scanner.TokenText);
                // Keyed by token text, so a repeated text keeps its last span. The texts checked
                // below occur once.
                spans[scanner.TokenText] = scanner.TokenSpan.ToString();
            }

            Assert.Equal(new[] {
                "BlockMappingBegin ", "ImplicitKey ", "PlainScalar ", "TextContent key", "PlainEnd ", "ValueIndicator :",
                "OpenBracket [", "PlainScalar ", "TextContent a", "PlainEnd ", "Comma ,",
                "DoubleQuote \"", "TextContent b", "DoubleQuote \"", "CloseBracket ]", "Newline \n", "Outdent " }, tokens);
            // Spans are (line,column) with an exclusive end: "key" covers columns 1 to 3.
            Assert.Equal("(1,1) - (1,4)", spans["key"]);
            Assert.Equal("(1,11) - (1,12)", spans["b"]);
        }
    }
}
