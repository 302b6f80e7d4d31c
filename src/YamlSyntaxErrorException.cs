/*
 * Carries a YAML syntax error as the DLR's SyntaxErrorException. One constructor takes the source
 * unit and the other the path, code and line text; both pass each argument to the base unchanged.
 */
namespace CymeDex.Yaml
{
    using System;
    using Microsoft.Scripting;

    /// <summary>
    /// A YAML syntax error, raised by the scanner's default error sink.
    /// </summary>
    [Serializable]
    public class YamlSyntaxErrorException : SyntaxErrorException
    {
        public YamlSyntaxErrorException(string message, SourceUnit sourceUnit, SourceSpan span, int errorCode, Severity severity)
            : base(message, sourceUnit, span, errorCode, severity)
        {
        }

        public YamlSyntaxErrorException(string message, string path, string code, string line, SourceSpan span, int errorCode, Severity severity)
            : base(message, path, code, line, span, errorCode, severity)
        {
        }
    }
}
