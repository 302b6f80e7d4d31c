/*
 * Shared helpers: character constants, routines that turn strings into readable debug text by
 * making whitespace, line breaks and control characters visible, argument checks that throw the
 * standard exceptions, and error-message lookup from the Errors resources. The constants are
 * protected for derived classes, while every method is static.
 */
namespace CymeDex.Yaml
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Text;

    public class Utility
    {
        protected const Char NUL = '\0';
        protected const Char TAB = '\t';
        protected const Char CR = '\r';
        protected const Char LF = '\n';
        protected const Char ESC = '\x1B'; // escape
        protected const Char SPACE = ' ';
        protected const Char BACKSLASH = '\\';
        protected const Char SINGLE_QUOTE = '\'';
        protected const Char DOUBLE_QUOTE = '"';

        /// <summary>
        /// Unicode line-break characters beyond CR and LF, matched by the display helpers.
        /// </summary>
        const Char NEL = '\u0085'; // NEXT LINE
        const Char LS = '\u2028';  // LINE SEPARATOR
        const Char PS = '\u2029';  // PARAGRAPH SEPARATOR

        /// <summary>
        /// Shown for a space by VisibleSpacing and DebugDisplay.
        /// </summary>
        const Char VisibleSpace = '\u2423'; // U+2423 OPEN BOX -- Visible space character

        /// <summary>
        /// Space, tab and NUL get spelled-out names; every other character is rendered by
        /// DebugDisplay.
        /// </summary>
        public static string DisplayChar(Char character)
        {
            // Convert character to string for debugging
            switch (character)
            {
                case SPACE:
                    return "SPACE";
                case TAB:
                    return "TAB";
                case NUL:
                    return "NUL";
                default:
                    return DebugDisplay(new string(character, 1));
            }
        }

        /// <summary>
        /// Spaces are replaced before CR and LF gain their two-space indent, so that indent stays
        /// as real spaces. Example: "a b\r\n" becomes "a␣b\r  \n  ". The "  \n" rule then drops the
        /// indent between CR and LF, giving "a␣b\r\n  ". Trailing spaces are trimmed to "a␣b\r\n",
        /// and the result is wrapped as "« a␣b\r\n »".
        /// </summary>
        public static string VisibleSpacing(string value)
        {
            StringBuilder s = new StringBuilder(value)
                .Replace(SPACE, VisibleSpace)
                .Replace(TAB, '\u2192') // U+2192 RIGHTWARDS ARROW
                .Replace(PS.ToString(), "\u00b6") // U+00b6 PILCROW SIGN
                .Replace(LS.ToString(), "\u21d3") // U+21d3 DOWNWARDS DOUBLE ARROW
                .Replace(CR.ToString(), "\r  ")
                .Replace(LF.ToString(), "\n  ")
                .Replace("  \n", "\n");
            while (s.Length > 0 && s[s.Length - 1] == SPACE) s.Length -= 1;
            s.Insert(0, "\xab "); // U+ab LEFT-POINTING DOUBLE ANGLE QUOTATION MARK
            s.Append(" \xbb");    // U+bb RIGHT-POINTING DOUBLE ANGLE QUOTATION MARK
            return s.ToString();
        }

        /// <summary>
        /// Non-string values, including null, come back unchanged, so a null object yields null
        /// rather than "(null)".
        /// </summary>
        public static object DebugDisplay(object value)
        {
            string s = value as string;
            if (s == null)
            {
                return value;
            }
            return DebugDisplay(s);
        }

        public static string DebugDisplay(string value)
        {
            if (value == null)
                return "(null)";

            var s = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Each character is rendered as a visible symbol. Double quotes become a
                // typographic quote, single quotes are kept as they are, and NEL turns into a real
                // line break.
                switch (c) {
                    case CR:
                        s.Append('\u21b2'); // U+21b2 DOWNWARDS ARROW WITH TIP LEFTWARDS
                        break;
                    case DOUBLE_QUOTE:
                        s.Append('\u201d'); // RIGHT DOUBLE QUOTATION MARK
                        break;
                    case LF:
                        s.Append('\u2193'); // U+2193 DOWNWARDS ARROW
                        break;
                    case LS:
                        s.Append('\u21d3'); // U+21D3 DOWNWARDS DOUBLE ARROW
                        break;
                    case NEL:
                        s.AppendLine();
                        break;
                    case PS:
                        s.Append('\u00b6'); // U+00B6 PILCROW SIGN
                        break;
                    case SINGLE_QUOTE:
                        s.Append(c);
                        break;
                    case SPACE:
                        s.Append(VisibleSpace);
                        break;
                    case TAB:
                        s.Append('\u2192'); // U+2192 RIGHTWARDS ARROW
                        break;
                    default:
                        // Remaining control characters are mapped into the Control Pictures block
                        // by offset, so ESC (0x1B) becomes U+241B.
                        if (Char.IsControl(c))
                            s.Append((char)(0x2400 + c)); //0x2400 + nnn (Address of Control Picture)
                        else
                            s.Append(c);
                        break;
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// Both bounds are inclusive. With min 1 and max 5, the values 1 and 5 pass, while 0 and 6
        /// throw ArgumentOutOfRangeException carrying the value.
        /// </summary>
        public static void ValidateArgumentRange(int value, int min, int max, string name)
        {
            if (value < min || value > max)
                throw new ArgumentOutOfRangeException(name, value, "Argument out of range");
        }

        public static void ValidateArgumentNotNull(object value, string name) {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void ValidateArgument(bool assertion, string message, string name)
        {
            if (!assertion)
                throw new ArgumentException(message, name);
        }

        /// <summary>
        /// The resource string for id serves as the format, or id itself when no resource exists,
        /// and the id is appended in parentheses. For example, an unknown "XY0001" with no args
        /// gives "XY0001  (XY0001)". A format whose placeholders outnumber args throws
        /// FormatException, which is caught and turned into a message naming id.
        /// </summary>
        public static string GetMessageForError(string id, params object[] args) {
            string message;
            string format = Errors.ResourceManager.GetString(id);
            if (format == null) format = id;
            try {
                var sb = new StringBuilder();
                sb.AppendFormat(CultureInfo.InvariantCulture, format, args);
                sb.AppendFormat(CultureInfo.InvariantCulture, "  ({0})", id);
                message = sb.ToString();
            } catch (FormatException fex) {
                message = String.Format(CultureInfo.InvariantCulture, "{0} : Error formating message: {1}", id, fex.Message);
            }
            return message;
        }

        /// <summary>
        /// Parses everything after the first two characters, so "XY1234" gives 1234. A non-numeric
        /// remainder, including the empty one left by a two-character id, throws ArgumentException.
        /// Ids shorter than two characters fail in Substring first.
        /// </summary>
        public static int GetCodeForError(string id)
        {
            ValidateArgumentNotNull(id, "id");
            int value;
            ValidateArgument(int.TryParse(id.Substring(2), out value), "Error ID must be of form AA9999", "id");
            return value;
        }
    }
}
