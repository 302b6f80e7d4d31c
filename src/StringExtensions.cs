namespace CymeDex.Yaml
{
    public static class StringExtensions
    {
        const char NEL = '\x0085'; //next line
        const char LS = '\x2028'; //line separator
        const char PS = '\x2029'; //paragraph separator

        /// <summary>
        /// Shared array so each call avoids allocating; callers must never modify it, since every
        /// search reads the same three characters.
        /// </summary>
        static readonly char[] specialBreaks = new[] { NEL, LS, PS };

        /// <summary>
        /// Determines whether the given string contains NEL, LS or PS code units.
        /// </summary>
        public static bool ContainsSpecialBreaks(this string target)
        {
            // A null target throws NullReferenceException here; an empty string returns false.
            return target.IndexOfAny(specialBreaks) != -1;
        }
    }
}
