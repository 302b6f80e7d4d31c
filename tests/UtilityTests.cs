namespace CymeDex.Yaml.Tests
{
    using System;
    using Xunit;

    /// <summary>
    /// Checks Utility's display helpers, which make hidden characters visible, and its lookups from
    /// error ids to codes and formatted messages, including unknown ids and messages given too few
    /// arguments.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void DisplayHelpers_ShowWhatIsHidden()
        {
            // Space, newline, tab, double quote and a control character each become a visible
            // sign, while ordinary letters stay as they are.
            Assert.Equal("a\u2423b\u2193\u2192\u201d\u2401", Utility.DebugDisplay("a b\n\t\"\x01"));
            Assert.Equal("(null)", Utility.DebugDisplay((string)null));
            // Any value that is not a string comes back unchanged.
            Assert.Equal(5, Utility.DebugDisplay((object)5));
            Assert.Equal("\xab \u2423a\u2192b\n \xbb", Utility.VisibleSpacing(" a\tb\n"));
            Assert.Equal("SPACE", Utility.DisplayChar(' '));
            Assert.Equal("\u2193", Utility.DisplayChar('\n'));
            Assert.Equal(113, Utility.GetCodeForError("YA113"));
            // The message is formatted with 4, then followed by two spaces and the id in
            // parentheses.
            Assert.Equal("An escape sequence needs 4 hexadecimal digits  (YA106)", Utility.GetMessageForError("YA106", 4));
            Assert.True("a\u2028b".ContainsSpecialBreaks());
            Assert.False("a\nb".ContainsSpecialBreaks());
        }

        [Fact]
        public void Errors_EveryIdHasAMessage()
        {
            foreach (var id in "YA001 YA002 YA100 YA101 YA104 YA105 YA106 YA107 YA108 YA109 YA111 YA112 YA113 YA114 YA115 YA116 YA117 YA118 YA120 YA121 YA122 YA123 YA124 YA302 YA304 YA305 YA306 YA307 YA308".Split(' '))
                Assert.NotEqual(id + "  (" + id + ")", Utility.GetMessageForError(id, "x", "y"));
        }

        [Fact]
        public void Errors_BadIdsAndFormats()
        {
            // An id whose part after "YA" is not a number throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Utility.GetCodeForError("YAxx"));
            Assert.Equal("ZZ999  (ZZ999)", Utility.GetMessageForError("ZZ999"));
            // A message given too few arguments falls back to text that starts with the id.
            Assert.StartsWith("YA106 : Error formating message", Utility.GetMessageForError("YA106"));
        }
    }
}
