/*
 * Parses YAML text and records each event as a short string: braces and brackets for the starts
 * and ends of mappings and sequences, "&" and "*" before anchors and aliases, "..." for document
 * ends, and "=" with the tag and value for scalars. Parse runs every document, and Scalars picks
 * the values back out of that list. CollectingErrorSink collects error codes instead of leaving
 * them to the parser's own sink.
 */
namespace CymeDex.Yaml.Tests
{
    using System.Collections.Generic;
    using Microsoft.Scripting;

    /// <summary>
    /// A caller's YamlParser: records each event as a short line.
    /// </summary>
    class EventLog : YamlParser
    {
        public readonly List<string> Events = new List<string>();

        public EventLog() : base(new YamlScanner()) { }

        /// <summary>
        /// Takes the YAML text directly, instead of a scanner that needs a source set later.
        /// </summary>
        public EventLog(string yaml) : base(yaml) { }

        public static List<string> Parse(string yaml, ErrorSink errorSink = null)
        {
            var parser = new EventLog(yaml);
            // The parser's sink is replaced only when one is given, so a null argument keeps its
            // default.
            if (errorSink != null) parser.ErrorSink = errorSink;
            return parser.ParseAll();
        }

        public List<string> ParseAll()
        {
            while (ParseDocument()) { }
            return Events;
        }

        /// <summary>The scalar values alone, in order.</summary>
        public static List<string> Scalars(IEnumerable<string> events)
        {
            var scalars = new List<string>();
            foreach (var e in events)
                if (e.StartsWith("=")) scalars.Add(e.Substring(e.IndexOf(' ') + 1));
            return scalars;
        }

        protected override void OnStartMapping() { Events.Add("{"); }
        protected override void OnEndMapping() { Events.Add("}"); }
        protected override void OnStartSequence() { Events.Add("["); }
        protected override void OnEndSequence() { Events.Add("]"); }
        protected override void OnAnchor(string anchor) { Events.Add("&" + anchor); }
        protected override void OnAlias(string anchor) { Events.Add("*" + anchor); }
        protected override void OnDocumentEnd() { Events.Add("..."); }
        /// <summary>
        /// A null TagUri concatenates as an empty string.
        /// </summary>
        protected override void OnScalar(string value) { Events.Add("=" + TagUri + " " + value); }
    }

    /// <summary>
    /// A caller's ErrorSink that collects errors instead of throwing.
    /// </summary>
    class CollectingErrorSink : ErrorSink
    {
        public readonly List<string> Codes = new List<string>();

        public override void Add(string message, string path, string code, string line, SourceSpan span, int errorCode, Severity severity)
        {
            // Only the code string is kept; message, span and severity are dropped.
            Codes.Add(code);
        }
    }
}
