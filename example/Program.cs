/*
 * Reads the YAML file named on the command line with a parser subclass that prints one line for
 * each event it overrides, then writes a small nested dictionary to standard output as YAML.
 * EventPrinter's callbacks are called from inside ParseDocument, so the printed lines come out in
 * document order while Main loops.
 */
namespace CymeDex.Yaml.Example
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Prints the events of the YAML file named on the command line, then writes a small nested
    /// dictionary as YAML.
    /// </summary>
    static class Program
    {
        sealed class EventPrinter : YamlParser
        {
            internal EventPrinter() : base(new YamlScanner()) { }

            protected override void OnStartMapping() { Console.WriteLine("start mapping"); }
            protected override void OnEndMapping() { Console.WriteLine("end mapping"); }
            protected override void OnStartSequence() { Console.WriteLine("start sequence"); }
            protected override void OnEndSequence() { Console.WriteLine("end sequence"); }
            protected override void OnAnchor(string anchor) { Console.WriteLine("anchor {0}", anchor); }
            protected override void OnAlias(string anchor) { Console.WriteLine("alias {0}", anchor); }
            /// <summary>
            /// DebugDisplay turns spaces, line breaks, tabs and control characters into visible
            /// signs, so a scalar's exact whitespace shows; the parser's current TagUri is printed
            /// in angle brackets after it.
            /// </summary>
            protected override void OnScalar(string value) { Console.WriteLine("scalar {0} <{1}>", Utility.DebugDisplay(value), TagUri); }
            protected override void OnDocumentEnd() { Console.WriteLine("end document"); }
        }

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono CymeDex.Yaml.Example.exe FILE.yaml");
                // Exit code 2 marks a usage error, kept apart from the 0 of a run that finishes.
                return 2;
            }

            var parser = new EventPrinter();
            parser.SetSource(YamlLanguage.DefaultScriptEngine.CreateScriptSourceFromFile(args[0]));
            // Each call parses one document; the empty body keeps calling until ParseDocument
            // returns false.
            while (parser.ParseDocument()) { }

            var server = new Dictionary<string, object> { { "host", "example.org" }, { "port", "8080" } };
            // server nests inside config, so a mapping is written as the value of another
            // mapping's key; port is the string "8080", not a number.
            var config = new Dictionary<string, object> { { "name", "demo" }, { "server", server } };
            new YamlTextWriter(Console.Out).WriteItem(config, typeof(object));
            // Ends the last written line with a newline.
            Console.WriteLine();
            return 0;
        }
    }
}
