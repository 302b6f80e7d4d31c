using System;
using System.IO;

namespace CymeDex.Yaml
{
    /// <summary>
    /// Writes scalar nodes, including block and flow styles.
    /// </summary>
    internal class Scalar
    {
        /// <summary>
        /// Emit a scalar value
        /// </summary>
        /// <param name="force_style"></param>
        /// <param name="force_width"></param>
        /// <param name="keep_nl"></param>
        /// <param name="str"></param>
        /// <param name="flow"></param>
        /// <param name="indent"></param>
        internal static void EmitScalar(
            YamlTextWriter yamlWriter, 
            Style force_style,
            int force_width, 
            Chomping keep_nl,
            string str, 
            bool flow, 
            int indent)
        {
            TextWriter writer = yamlWriter._writer;

            // Literal is the style a plain scalar with line breaks or block indicators falls back
            // to in DetermineStyle.
            Style favor_style = Style.Literal;

            // Set some defaults.
            if (str == null) str = String.Empty;


            // Fetch information about the string such as determined style.
            ScanFlags scan = DetermineStyle(ref force_style, flow, force_width, str, ref favor_style);

            // The chomping the value's trailing line breaks need wins over the one asked for.
            if ((scan & ScanFlags.Chomp) != 0) keep_nl = Chomping.Chomp;
            else if ((scan & ScanFlags.Keep) != 0) keep_nl = Chomping.Keep;

            // DetermineStyle may replace Default with a concrete style, so after it the switch
            // only sees Plain, the quoted styles, Folded or Literal; Default falls through and
            // writes nothing.
            switch (force_style)
            {
                case Style.SingleQuoted:
                    WriteSingleQuoted(writer, force_width, str, indent);
                    break;
                case Style.DoubleQuoted:
                    WriteDoubleQuoted(writer, force_width, str, indent);
                    break;
                case Style.Folded:
                    WriteFolded(writer, force_width, keep_nl, str, indent);
                    break;
                case Style.Literal:
                    WriteLiteral(writer, keep_nl, str, indent);
                    break;
                case Style.Plain:
                    WritePlain(writer, force_width, str, indent);
                    break;
            }
        }

        /// <summary>
        /// Write single quoted string
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="width"></param>
        /// <param name="indentSpaces"></param>
        /// <param name="value"></param>
        public static void WriteSingleQuoted(TextWriter writer, int width, string value, int indentSpaces)
        {
            bool indent = false;
            int start = 0;
            int end = 0;

            writer.Write('\'');
            for (int i = 0; i < value.Length; i++)
            {
                if (indent)
                {
                    // Indentation is deferred until the next character, so a fold at the very end
                    // of the value adds no trailing spaces before the closing quote.
                    writer.WriteSpaces(indentSpaces);
                    indent = false;
                }


                char c = value[i];
                switch (c)
                {
                    // o If a line break occurs, and is not at the end of
                    //   the string, it must be folded.
                    case '\n':
                    case '\r':
                        // A CRLF pair is consumed as one break, so "a\r\nb" produces a single fold
                        // rather than two.
                        if (c == '\r' && i + 1 < value.Length && value[i + 1] == '\n')
                            i++;
                                
                        // Check for empty lines.
                        end = i + 1;
                        // This reads the line's first character and the one after the break; a
                        // break at the end of the value has none after it and is not folded.
                        if (  !Char.IsWhiteSpace(value[start]) 
                            && end < value.Length && !Char.IsWhiteSpace(value[end])) 
                            writer.WriteLine();
                        indent = true;
                        start = i + 1;
                        break;

                    // 1. Lines wider than the requested width are folded
                    //    at a space.
                    case ' ':
                        // This folds only when more than width characters were written since the
                        // last fold and the current line does not start with a space. The space
                        // itself is dropped because the line break replaces it. With width 10, a
                        // space at i = 15 with end = 0 folds and sets end to 16.
                        if (width > 0 && value[start] != ' '
                            && (i - end) > width)
                        {
                            writer.WriteLine();
                            indent = true;
                            end = i + 1;
                        }
                        else
                            writer.Write(c);
                        break;

                    // 2. A single quote within the string must be doubled
                    //    to escape it.
                    // 3. All other characters can be written as is.
                    case '\'':
                        // Doubling is the only escape single-quoted style has, so "it's" is
                        // written as 'it''s'.
                        writer.Write("''");
                        break;
                    default:
                        writer.Write(c);
                        break;
                }
            }
            writer.Write('\'');
        }

        /// <summary>
        /// Write double quoted string
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="width"></param>
        /// <param name="indentSpaces"></param>
        /// <param name="value"></param>
        public static void WriteDoubleQuoted(TextWriter writer, int width, string value, int indentSpaces)
        {
            writer.Write('"');

            // Single = indent, double = backslash
            int indent = 0;
            int start = 0;
            int end = 0;

            for (int i = 0; i < value.Length; i++)
            {
                if (indent > 0)
                {
                    // Value 2 marks a break that came from the value itself. The trailing
                    // backslash escapes the physical line end so that it is not read back as
                    // folded whitespace.
                    if (indent == 2)
                        writer.Write('\\');

                    writer.WriteLine();
                    writer.WriteSpaces(indentSpaces);
                    indent = 0;
                }


                char c = value[i];
                switch (c)
                {
                    // o Special characters must be escaped.  Outside any
                    //   quoted scalar, YAML provides escaping for four
                    //   Unicode line break characters:
                    //
                    //     Unicode white space
                    //     -------------------
                    //     x0A - Line feed (LF \n)
                    //     x0D - Carriage Return (CR \r)
                    //     x85 - Next Line (NEL)
                    //     x2028 - Line Separator
                    //     x2029 - Paragraph Separator
                    //
                    //   In addition, inside double quoted scalars, YAML
                    //   also provides the following escaping:
                    case '\a':
                        writer.Write("\\a");
                        break;
                    case '\0':
                        writer.Write("\\0");
                        break;
                    case '\b':
                        writer.Write("\\b");
                        break;
                    case '\t':
                        writer.Write("\\t");
                        break;
                    case '\v':
                        writer.Write("\\v");
                        break;
                    case '\f':
                        writer.Write("\\f");
                        break;
                    case Unicode.Escape:
                        writer.Write("\\e");
                        break;
                    case '\n':
                    case '\r':
                        // Unlike the single-quoted writer, this needs two more characters, so a
                        // CRLF at the very end is emitted as two breaks.
                        if (c == '\r' && i + 2 < value.Length 
                            && value[i + 1] == '\n')
                            i++;

                        writer.WriteLine();

                        // Add a continuation if the next line is not another
                        // empty line.
                        end = i + 1;
                        start = i + 1;

                        indent = 2;
                        // When the next line starts with whitespace, no continuation backslash is
                        // added, and the leading whitespace stays significant.
                        if (start < value.Length && Char.IsWhiteSpace(value[start]))
                        {
                            indent = 0;
                        }
                        break;
                    case '\\':
                        writer.Write("\\\\");
                        break;

                        // Since control characters are usually eaten by
                        // the majority of YAML parsers, these escapes are
                        // unlikely to be encountered.  However, just in case
                        // they are required, they are provided.
                        //
                        //   YAML:
                        //     \xFE (in hex, encoded in 2 bytes)
                        //     \uFFFE (in hex, encoded in 4 bytes)
                        //     \UFFFFFFFF (in hex, encoded in 8 bytes)
                        //
                        // This YAML serializer only supports escaping
                        // control characters, no 8 byte branching for UTF-32.

                    // o The `"` quote must be escaped, because it is
                    //   the means for enclosing (and so delimiting) the
                    //   scalar.
                    case '"':
                        writer.Write("\\\"");
                        break;
                    case ' ':
                        if (width > 0 && value[start] != ' '
                            && (i - end) > width)
                        {
                            // Value 1 folds at this space without a backslash, because the reader
                            // turns the line break back into the dropped space.
                            indent = 1;
                            end = i + 1;
                        }
                        else
                            writer.Write(' ');
                        break;
                    default:
                        if (Char.IsControl(c))
                        {
                            if (c <= 0xFF)
                                writer.Write("\\x{0:x2}", (int)c);
                            else
                                writer.Write("\\u{0:x4}", (int)c);
                        }
                        else
                            writer.Write(c);
                        break;
                }
            }
            writer.Write('"');
        }

        /// <summary>
        /// Writes a folded string
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="width"></param>
        /// <param name="keepNewLines"></param>
        /// <param name="value"></param>
        /// <param name="indentSpaces"></param>
        public static void WriteFolded(TextWriter writer, int width, Chomping chomping, string value, int indentSpaces)
        {
            int end;
            int start = 0;
            int indent_end = 0;

            writer.Write('>');
            // The chomping indicator must directly follow '>' on the header line, before the first
            // content line.
            if (chomping == Chomping.Chomp) writer.Write('-');
            else if (chomping == Chomping.Keep) writer.Write('+');

            writer.IndentLine(indentSpaces);

            char[] chars = value.ToCharArray();
            end = 0;
            for (; end < chars.Length; end++)
            {
                char c = chars[end];
                switch (c)
                {
                    case '\n':
                    case '\r':
                        // Text up to the break is flushed before the break itself, so the break
                        // characters are never copied into the output.
                        writer.Write(chars, start, end - start);


                        // If this is a \r, check for \r\n, and take it as well
                        if (c == '\r' && end + 1 < chars.Length && chars[end + 1] == '\n')
                            end++;
                        start = end + 1;
                        writer.WriteLine();
                        // At the last break only Keep adds a newline, and no indentation follows.
                        if (end + 1 == chars.Length)
                        {
                            if (chomping == Chomping.Keep)
                                writer.WriteLine();
                        }
                        else
                        {
                            writer.IndentLine(indentSpaces);
                        }
                        indent_end = end + 1;
                        break;

                    // Watch for lines that are folded beyond the requested width
                    case ' ':
                        // Lines whose first character is a space are never folded, because folding
                        // would change how more-indented lines are read back.
                        if (chars[indent_end] != ' ')
                        {
                            // Folding replaces this space with a newline plus indentation. A gap
                            // longer than width since start triggers it, so lines may run past
                            // width until the next space.
                            if ((end - start) > width)
                            {
                                writer.Write(chars, start, end - start);
                                writer.IndentLine(indentSpaces);
                                start = end + 1;
                            }
                        }
                        break;
                }
            }

            // Write what's left
            if (start < end)
            {
                writer.Write(chars, start, end - start);
            }
        }

        /// <summary>
        /// Writes a plain scalar string.
        /// </summary>
        /// <param name="width"></param>
        /// <param name="indentSpaces"></param>
        /// <param name="value"></param>
        public static void WritePlain(TextWriter writer, int width, string value, int indentSpaces)
        {
            int start = 0;
            int end;
            int indent_end = 0;

            char[] chars = value.ToCharArray();
            end = 0;
            for (; end < chars.Length; end++)
            {
                char c = chars[end];
                switch (c)
                {
                    // o Plain scalars must not contain the string `: ` (a
                    //   colon followed by a space) or ` #` (space followed
                    //   by the pound sign).
                    // o Quote $value if it resolves to something other
                    //   than a string.
                    case '\n':
                    case '\r':
                        writer.Write(chars, start, end - start);
                        if (c == '\r' && end + 1 < chars.Length && chars[end + 1] == '\n')
                            end++;
                        start = end + 1;

                        // Check for empty lines.
                        if (  !Char.IsWhiteSpace(chars[indent_end]) 
                            && !Char.IsWhiteSpace(chars[start])) 
                            writer.WriteLine();

                        writer.IndentLine(indentSpaces);
                        indent_end = end + 1;
                        break;

                    // Watch for lines that are folded beyond the requested width
                    case ' ':
                        // This uses the same rule as the folded writer: an indented line is left
                        // unfolded.
                        if (chars[indent_end] != ' ')
                        {
                            if (width > 0 && (end - start) > width)
                            {
                                writer.Write(chars, start, end - start);
                                writer.IndentLine(indentSpaces);
                                start = end + 1;
                            }
                        }
                        break;
                }
            }

            // Write what's left
            if (start < end)
                writer.Write(chars, start, end - start);
        }

        /// <summary>
        /// Writes a literal scalar node.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="keepNewLines"></param>
        /// <param name="value"></param>
        /// <param name="indentSpaces"></param>
        public static void WriteLiteral(TextWriter writer, Chomping chomping, string value, int indentSpaces)
        {
            char[] chars = value.ToCharArray();

            int start = 0;
            int end = 0;

            writer.Write("|");
            if (chomping == Chomping.Chomp) writer.Write("-");
            else if (chomping == Chomping.Keep) writer.Write("+");

            writer.IndentLine(indentSpaces);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '\n':
                    case '\r':
                        end = i;
                        // end is taken before the CR is skipped, so it points at the first break
                        // character and the copy stops there.
                        if (c == '\r' && i + 1 < chars.Length && chars[i + 1] == '\n')
                            i++;

                        // Write an extra newline if this is less than the begin of the folded chars.
                        if (  !Char.IsWhiteSpace(chars[start])
                            && !Char.IsWhiteSpace(chars[end]))
                            end++;

                        writer.Write(chars, start, end - start);
                        // At the last break, Keep writes no extra newline here, while other modes
                        // end the line; no indentation follows the final break.
                        if (i + 1 == chars.Length)
                        {
                            if (chomping != Chomping.Keep)
                                writer.WriteLine();
                        }
                        else
                            writer.IndentLine(indentSpaces);
                        start = i + 1;
                        break;
                }
            }

            // This assignment reuses end as the length, so any text after the last break is
            // written without a trailing newline.
            if (start < (end = chars.Length))
                writer.Write(chars, start, end - start);
        }

        /// <summary>
        /// Attempts to determine the optimal output style by scanning.
        /// </summary>
        /// <param name="force_style">May set this parameter to a different style.</param>
        /// <param name="str"></param>
        /// <returns>The <see cref="ScanFlags"/> determines the type of scan performed.</returns>
        public static ScanFlags DetermineStyle(ref Style force_style, bool flow, int force_width, string str, ref Style favor_style)
        {
            // Scan the parameter
            ScanFlags scan = Scan(force_width, str);

            // Switch to the default style.
            if (force_style == Style.Default)
            {
                // If there is any newlines, we have to use literal style.
                if ((scan & ScanFlags.Newlines) != 0)
                {
                    // This repeats the test just made on the enclosing branch, so it is always
                    // true here.
                    if (force_style == Style.Default)
                        force_style = Style.Literal;
                }

                else
                {
                    force_style = Style.Plain;
                }
            }

            // If the style is a plain node, switch to the favorite style if any
            // special characters, newlines, or leading white space is found.
            if ((scan & ScanFlags.NonPrintable) != 0)
            {
                force_style = Style.DoubleQuoted;
            }
            else if ((scan & (ScanFlags.LeadingWhitespace | ScanFlags.TrailingWhitespace)) != 0)
            {
                force_style = Style.DoubleQuoted;
            }
            else if (force_style != Style.Folded && (scan & ScanFlags.IndentedLines) != 0)
            {
                force_style = Style.Literal;
            }
            else if (force_style == Style.Plain && (scan & ScanFlags.Newlines) != 0)
            {
                force_style = favor_style;
            }
            else if (force_style == Style.Plain && flow == true && (scan & ScanFlags.FlowCollectionIndicators) != 0)
            {
                force_style = Style.DoubleQuoted;
            }
            else if (force_style == Style.Plain && (scan & (ScanFlags.LeadingIndicator | ScanFlags.BlockIndicators)) != 0)
            {
                // A multi-line value with indicators goes to the block style. A single line needs
                // quotes, because block style always spans lines.
                if ((scan & ScanFlags.Newlines) != 0)
                    force_style = favor_style;
                else
                    force_style = Style.DoubleQuoted;

            }

            // Determine chomping (- before the literal/folded scalar)
            if ((scan & ScanFlags.NoTrailingNewline) != 0)
            {
                scan |= ScanFlags.Chomp;
            }
            else if ((scan & ScanFlags.ManyTrailingNewlines) != 0)
            {
                scan |= ScanFlags.Keep;
            }

            return scan;
        }

        /// <summary>
        /// Determines whether the character is a line break.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        static bool IsBreak(char c)
        {
            switch (c)
            {
                case '\n':
                case '\r':
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scan a string for reserved indicator characters, white space and line breaks.
        /// </summary>
        /// <param name="requestedLength">The $requestedLength parameter
        /// is to avoid line wrapping certain string.</param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static ScanFlags Scan(int requestedLength, string str)
        {
            ScanFlags scan = ScanFlags.None;

            int end = str.Length;
            int start = 0;

            if (end > 0)
            {
                char c = str[0];
                switch (c)
                {
                    case ' ':
                    case '\t':
                        scan |= ScanFlags.LeadingWhitespace;
                        break;

                    // A '-' with a following space at the beginning 
                    // means a sequence.
                    case '-':
                    case ':':
                    case '?':
                    case ',':
                        if (end > 1 && str[1] == ' ')
                            scan |= ScanFlags.LeadingIndicator;
                        break;

                    // Control indicators.
                    case '#':
                    case '[':
                    case ']':
                    case '{':
                    case '}':
                    case '&':
                    case '*':
                    case '!':
                    case '|':
                    case '>':
                    case '\'':
                    case '"':
                    case '%':
                    case '@':
                        scan |= ScanFlags.LeadingIndicator;
                        break;
                }


                // A space or tab that ends the value would be lost from a plain scalar.
                if (str[end - 1] == ' ' || str[end - 1] == '\t')
                    scan |= ScanFlags.TrailingWhitespace;

                // Check to indicate that a newline is at the end of the string
                // for block literal and block folded scalars.
                int len = end - 1;
                // These checks look only at the last one or two characters. "a\n" sets Newlines;
                // "a\n\n" also sets ManyTrailingNewlines; "a" sets NoTrailingNewline.
                if (!IsBreak(str[len]))
                {
                    scan |= ScanFlags.NoTrailingNewline;
                }
                else
                {
                    scan |= ScanFlags.Newlines;
                    // A trailing CRLF counts as one break, so "a\r\n" is not treated as several
                    // trailing newlines.
                    if (str[len] == '\n' && len > 0 && str[len - 1] == '\r')
                        len--;

                    if (len > 0 && IsBreak(str[len - 1]))
                        scan |= ScanFlags.ManyTrailingNewlines;
                }


                // A leading document marker sets the DocumentMarkup flag.
                if (str.StartsWith("---"))
                    scan |= ScanFlags.DocumentMarkup;


                int i = 0;
                for (; i < str.Length; i++)
                {
                    c = str[i];
                    switch (c)
                    {
                        case '!':
                            break;

                        case '\n':
                        case '\r':
                            scan |= ScanFlags.Newlines;
                            // start is never advanced, so width is measured from the start of the
                            // string, not from the line.
                            if (requestedLength > 0 && (i - start) > requestedLength)
                                scan |= ScanFlags.WiderThanRequested;
                            // The look-ahead requires at least two characters after the break, so
                            // a break in the last two positions never sets IndentedLines.
                            if (i < end - 2)
                            {
                                c = str[i + 1];
                                switch (c)
                                {
                                    case ' ':
                                    case '\t':
                                        scan |= ScanFlags.IndentedLines;
                                        break;
                                }

                                // IndexOf with count 1 returns either -1 or an index of at least i
                                // + 1, never 0, so only the '%' test can set DocumentMarkup here.
                                if (str.IndexOf("---", i + 1, 1) == 0
                                    || str.IndexOf("...", i + 1, 1) == 0
                                    || str[i + 1] == '%')
                                    scan |= ScanFlags.DocumentMarkup;
                            }
                            break;
                        case '\'':
                            scan |= ScanFlags.SingleQuotes;
                            break;
                        case '"':
                            scan |= ScanFlags.DoubleQuotes;
                            break;

                        // A ':' is only an indicator if it is followed by a plain space
                        case ':':
                        case '-':
                        case '?':
                            // A ':' that ends the value is an indicator too.
                            if (i < end - 1 && str[i + 1] == ' ' || c == ':' && i == end - 1)
                                scan |= ScanFlags.BlockIndicators;
                            break;

                        // A '#' after a space starts a comment.
                        case '#':
                            if (i > 0 && str[i - 1] == ' ')
                                scan |= ScanFlags.BlockIndicators;
                            break;

                        case ',':
                            if (i < end - 2 && str[i + 1] == ' ')
                                scan |= ScanFlags.FlowCollectionIndicators;
                            break;
                        case '[':
                        case ']':
                        case '{':
                        case '}':
                            // Brackets and braces anywhere in the value are flagged; only ','
                            // needs a following space.
                            scan |= ScanFlags.FlowCollectionIndicators;
                            break;

                        default:
                            // Char.IsControl also matches tab and line breaks, but those are
                            // handled above; tab falls here and forces DoubleQuoted.
                            if (char.IsControl(c))
                                scan |= ScanFlags.NonPrintable;
                            break;
                    }
                }


                // If the default requestedLength to wrap lines at is exceeded, 
                // set the WiderThanRequested flag.
                if (requestedLength > 0 && (i - start) > requestedLength)
                    scan |= ScanFlags.WiderThanRequested;
            }

            return scan;
        }

        /// <summary>
        /// Folded chomping indicator
        /// </summary>
        public enum Chomping
        {
            None,
            Keep,

            /// <summary>
            /// C-B-T-Chomping folded strip indicator, to strip a folded new lines and 
            /// place a scalar marker at the end.
            /// </summary>
            Chomp
        }

        public enum Style
        {
            Default,
            Plain,

            // All kinds of quoted variants.
            SingleQuoted,
            DoubleQuoted,

            // Block styles
            Folded,
            Literal
        }

        /// <summary>
        /// Scalar scanning flags
        /// </summary>
        [Flags]
        public enum ScanFlags
        {
            None,
            /// <summary>
            /// These values are single bits so that Scan can OR them into one value.
            /// </summary>
            NonPrintable = 0x1,
            IndentedLines = 0x2,
            WiderThanRequested = 0x4,
            LeadingWhitespace = 0x8,
            Newlines = 0x10,
            SingleQuotes = 0x20,
            DoubleQuotes = 0x40,
            LeadingIndicator = 0x80,
            BlockIndicators = 0x100,
            NoTrailingNewline = 0x200,
            ManyTrailingNewlines = 0x400,
            FlowCollectionIndicators = 0x800,
            TrailingWhitespace = 0x1000,
            DocumentMarkup = 0x2000,

            // The folded strip flag requested by the user, corresponds to the
            // "Chomping.Chomp" YAML spec flag.
            Chomp = 0x4000,

            // The folded keep flag requested by the user, corresponds to the
            // "Chomping.Keep" YAML spec flag.
            Keep = 0x8000,
        }
    }
}
