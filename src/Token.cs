namespace CymeDex.Yaml {
    /// <summary>
    /// Tokens returned by <see cref="AbstractYamlScanner.NextToken"/> and read by <see cref="YamlParser"/>.
    /// </summary>
    public enum Token {
        // Scanner control
        NoOp,
        BeginningOfStream,
        EndOfStream,
        Unexpected,
        InconsistentIndent,

        // Layout
        Newline,
        EmptyLine,
        IndentSpaces,
        LeadingWhiteSpace,
        Outdent,
        Comment,

        // Documents
        Directive,
        DirectivesEnd,
        DocumentEnd,

        // Block collections
        BlockSeqBegin,
        BlockSeqNext,
        BlockMappingBegin,
        BlockKeyIndicator,
        ImplicitKey,
        ValueIndicator,

        // Flow collections
        OpenBracket,
        CloseBracket,
        OpenBrace,
        CloseBrace,
        Comma,
        FlowKeyIndicator,

        // Node properties and aliases
        Anchor,
        Alias,
        Tag,

        // Scalars
        PlainScalar,
        PlainEnd,
        SingleQuote,
        DoubleQuote,
        Literal,
        Folded,
        TextContent,
        Escape,
        EscapeWhiteSpace,
        EscapedLineBreak
    }
}
