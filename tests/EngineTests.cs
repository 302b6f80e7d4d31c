namespace CymeDex.Yaml.Tests
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Scripting;
    using Microsoft.Scripting.Hosting;
    using Xunit;

    /// <summary>
    /// Checks that YamlLanguage creates engines in this and in a separate AppDomain, and that
    /// compiling tells well-formed YAML from broken YAML. Errors either reach a listener or are
    /// thrown.
    /// </summary>
    public class EngineTests
    {
        class Listener : ErrorListener
        {
            public readonly List<string> Errors = new List<string>();

            public override void ErrorReported(ScriptSource source, string message, SourceSpan span, int errorCode, Severity severity)
            {
                // Keeps only the code and span, so an error compares as a plain string such as
                // "113 (1,4) - (2,1)".
                Errors.Add(errorCode + " " + span);
            }
        }

        [Fact]
        public void CreateEngine_WithOptions_RegistersYaml()
        {
            // Options given at creation must appear unchanged in engine.Setup.Options.
            var engine = YamlLanguage.CreateEngine(new Dictionary<string, object> { { "Trace", true } });

            Assert.Equal(true, engine.Setup.Options["Trace"]);
            Assert.Contains("Yaml", engine.Setup.Names);
            Assert.Contains(".yaml", engine.Setup.FileExtensions);
            // Asking the engine's own runtime for the YAML engine must return this same instance.
            Assert.Same(engine, YamlLanguage.GetEngine(engine.Runtime));
        }

        [Fact]
        public void AppDomainOverloads_CreateRemoteEngines()
        {
            // The separate domain is unloaded in finally, even when an assertion fails.
            var domain = AppDomain.CreateDomain("yaml", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var engine = YamlLanguage.GetEngine(YamlLanguage.CreateRuntime(domain));
                var other = YamlLanguage.CreateEngine(domain, new Dictionary<string, object>());

                // "a: [" leaves a flow sequence unclosed, so the remote engine reports Invalid.
                Assert.Equal(ScriptCodeParseResult.Invalid, engine.CreateScriptSourceFromString("a: [\n").GetCodeProperties());
                Assert.Equal(ScriptCodeParseResult.Complete, other.CreateScriptSourceFromString("a: b\n").GetCodeProperties());
            }
            finally
            {
                AppDomain.Unload(domain);
            }
            // A null domain is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => YamlLanguage.CreateRuntime((AppDomain)null));
        }

        [Fact]
        public void Compile_TellsGoodFromBadYaml()
        {
            var engine = YamlLanguage.CreateEngine();
            var good = engine.CreateScriptSourceFromString("a: [1, 2]\n");
            var bad = engine.CreateScriptSourceFromString("a: [1, 2\n");
            var listener = new Listener();

            Assert.Equal(ScriptCodeParseResult.Complete, good.GetCodeProperties());
            Assert.Equal(ScriptCodeParseResult.Invalid, bad.GetCodeProperties());
            // YamlScriptCode.Run returns null, so executing well-formed YAML yields null.
            Assert.Null((object)good.Compile().Execute());
            // With a listener, errors go to it and Compile returns null, since CompileSourceCode
            // returns no code once its sink has seen an error.
            Assert.Null(bad.Compile(listener));
            Assert.Equal(new[] { "113 (1,4) - (2,1)", "115 (2,1) - (2,1)" }, listener.Errors);
            // Without a listener, Compile throws, and the message ends with the code in
            // parentheses.
            Assert.Contains("(YA113)", Assert.Throws<SyntaxErrorException>(() => bad.Compile()).Message);
        }
    }
}
