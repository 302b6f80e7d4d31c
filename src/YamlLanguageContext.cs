namespace CymeDex.Yaml
{
    using System.Collections.Generic;
    using Microsoft.Scripting;
    using Microsoft.Scripting.Runtime;

    /// <summary>
    /// The DLR language context that <see cref="YamlLanguage"/> registers. Compiling a source unit
    /// parses the whole YAML stream; a YAML stream has nothing to run.
    /// </summary>
    public sealed class YamlLanguageContext : LanguageContext
    {
        public YamlLanguageContext(ScriptDomainManager domainManager, IDictionary<string, object> options)
            : base(domainManager)
        {
        }

        public override ScriptCode CompileSourceCode(SourceUnit sourceUnit, CompilerOptions options, ErrorSink errorSink)
        {
            var sink = new SourceUnitErrorSink(sourceUnit, errorSink);
            var scanner = new YamlScanner();
            scanner.ErrorSink = sink;
            scanner.SetSource(sourceUnit);
            var parser = new StreamParser(scanner);
            while (parser.ParseDocument())
            {
            }

            if (sink.HasErrors)
            {
                sourceUnit.CodeProperties = ScriptCodeParseResult.Invalid;
                return null;
            }
            sourceUnit.CodeProperties = ScriptCodeParseResult.Complete;
            return new YamlScriptCode(sourceUnit);
        }

        /// <summary>
        /// Reads the stream for its syntax errors only.
        /// </summary>
        private sealed class StreamParser : YamlParser
        {
            internal StreamParser(YamlScanner scanner) : base(scanner)
            {
            }
        }

        private sealed class YamlScriptCode : ScriptCode
        {
            internal YamlScriptCode(SourceUnit sourceUnit) : base(sourceUnit)
            {
            }

            public override object Run(Scope scope)
            {
                return null;
            }
        }

        /// <summary>
        /// The scanner reports through Add(message, path, …), while the DLR's sinks override only
        /// Add(SourceUnit, …): this hands each error on to the latter with the unit being compiled.
        /// </summary>
        private sealed class SourceUnitErrorSink : ErrorSink
        {
            private readonly SourceUnit _sourceUnit;
            private readonly ErrorSink _errorSink;

            internal SourceUnitErrorSink(SourceUnit sourceUnit, ErrorSink errorSink)
            {
                _sourceUnit = sourceUnit;
                _errorSink = errorSink;
            }

            internal bool HasErrors { get; private set; }

            public override void Add(SourceUnit source, string message, SourceSpan span, int errorCode, Severity severity)
            {
                if (severity == Severity.Error || severity == Severity.FatalError)
                    HasErrors = true;
                _errorSink.Add(source, message, span, errorCode, severity);
            }

            public override void Add(string message, string path, string code, string line, SourceSpan span, int errorCode, Severity severity)
            {
                Add(_sourceUnit, message, span, errorCode, severity);
            }
        }
    }
}
