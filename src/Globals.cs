/*
 * Shared helpers for the YAML writer: cached Type objects, named character constants with a test
 * for YAML line breaks, and TextWriter extensions for indentation. Scalar's writers call
 * WriteSpaces and IndentLine to start each continuation line of a wrapped or multi-line scalar at
 * the given column. IndentLine ends the current line and then writes the spaces, so it must be
 * called after that line's text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace CymeDex.Yaml
{
    internal static class Globals
    {
        public static Type TypeOfObject = typeof(object);
        public static Type TypeOfString = typeof(string);
        public static Type TypeOfIDictionary = typeof(IDictionary);
        public static Type TypeOfIEnumerable = typeof(IEnumerable);
        public static Type TypeOfYamlWriter = typeof(YamlWriter);
        public static Type TypeOfYamlTextWriter = typeof(YamlTextWriter);
    }

    /// <summary>
    /// Unicode constants
    /// </summary>
    internal static class Unicode
    {
        public const char NUL = '\0';   // 0x0
        public const char Space = ' ';  // 0x20
        public const char SingleQuote = '\'';
        public const char DoubleQuote = '"';
        public const char CR = '\r';    // \r
        public const char LF = '\n';    // \n
        public const char Tab = '\t';   // \t
        public const char Backslash = '\\'; // '\\'
        public const char Slash = '/';
        public const char Escape = (char)0x1B;
        public const char NEL = (char)0x85;
        public const char NBS = (char)0xA0;
        public const char LS = (char)0x2028;
        public const char PS = (char)0x2029;
        public const char BOM = (char)0xFEFF;
        public const char EOS = (char)0xFFFF;

        /// <summary>
        /// Determines if the specified character is a YAML line break.
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static bool IsBreak(char ch)
        {
            // Five characters count as breaks: CR, LF, NEL, LS and PS. A CRLF pair is two breaks
            // here, since each char is tested alone.
            switch (ch)
            {
                case CR:
                case LF:
                case NEL:
                case LS:
                case PS:
                    return true;
            }
            return false;
        }
    }

    public static class TextWriterExtensions
    {
        /// <summary>
        /// One 128-space buffer shared by every call; WriteSpaces writes slices of it rather than
        /// building new strings.
        /// </summary>
        static char[] spaces = new string(' ', 128).ToCharArray();

        /// <summary>
        /// Write space indentation.
        /// </summary>
        /// <param name="count"></param>
        public static void WriteSpaces(this TextWriter writer, int count)
        {
            // Larger counts go out as full-buffer chunks and then a final slice: a count of 300
            // writes 128, 128, then 44 spaces. A count of zero or less writes nothing.
            while (count > 0)
            {
                if (count <= spaces.Length)
                {
                    writer.Write(spaces, 0, count);
                    break;
                }
                else
                {
                    writer.Write(spaces);
                    count -= spaces.Length;
                }
            }
        }

        /// <summary>
        /// Writes an indented line, based on YAML indentation
        /// </summary>
        public static void IndentLine(this TextWriter writer, int count)
        {
            writer.WriteLine();
            WriteSpaces(writer, count);
        }
    }
}
