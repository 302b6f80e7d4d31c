namespace CymeDex.Yaml
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Microsoft.Scripting;
    using Microsoft.Scripting.Hosting;
    using Microsoft.Scripting.Hosting.Configuration;
    using Microsoft.Scripting.Hosting.Providers;
    using Microsoft.Scripting.Runtime;
    using Microsoft.Scripting.Utils;
    using CymeDex.Yaml.Serialization;

    /// <summary>
    /// <see cref="YamlLanguage"/> provides access to the Yaml language services defined by this package.
    /// </summary>
    public static class YamlLanguage
    {
        /// <summary>
        /// Created eagerly at type initialization, so the null check in DefaultScriptEngine only
        /// matters if this field is ever reset to null.
        /// </summary>
        static ScriptEngine s_scriptEngine = NewScriptEngine();

        /// <summary>
        /// Each call builds a separate ScriptRuntime holding only the Yaml language, so engines
        /// returned here share no runtime state with one another.
        /// </summary>
        internal static ScriptEngine NewScriptEngine()
        {
            var setup = new ScriptRuntimeSetup();
            // The engine is looked up by the same assembly-qualified name it was registered under;
            // the two must match or GetEngineByTypeName fails.
            var langContext = typeof(YamlLanguageContext).AssemblyQualifiedName;
            setup.LanguageSetups.Add(new LanguageSetup(langContext, "Yaml"));
            var runtime = new ScriptRuntime(setup);
            return runtime.GetEngineByTypeName(langContext);
        }

        /// <summary>
        /// Retrieves the default, singleton engine for the Yaml language.
        /// </summary>
        /// <value>The default engine for the Yaml language.</value>
        public static ScriptEngine DefaultScriptEngine
        {
            get
            {
                if (s_scriptEngine == null)
                {
                    var engine = NewScriptEngine();
                    // Two threads may both build an engine; CompareExchange keeps whichever was
                    // stored first and the other is dropped, so every caller sees the same
                    // instance.
                    Interlocked.CompareExchange(ref s_scriptEngine, engine, null);
                }
                // Read the field again rather than returning the local, so a thread that lost the
                // race still returns the stored engine.
                return s_scriptEngine;
            }
        }

        internal static LanguageContext DefaultLanguageContext
        {
            get
            {
                // Exposes the DLR language context behind the public engine for internal callers
                // that work below the hosting API.
                return HostingHelpers.GetLanguageContext(DefaultScriptEngine);
            }
        }

        public static readonly Uri NonspecificTagUri = new Uri("?", UriKind.Relative);
        public static readonly Uri NonPlainScalarUri = new Uri("!", UriKind.Relative);

        /// <summary>
        /// Returns a <see cref="SourceUnit"/> representing a Yaml script stored in the specified path.
        /// </summary>
        /// <remarks>
        /// Calling this overload is equivalent to calling 
        /// <code>
        ///     YamlLanguage.DefaultScriptEngine.CreateScriptSourceFromFile(path)
        /// </code>.
        /// </remarks>
        /// <param name="path">The path to a file containing the source code.</param>
        /// <returns>The <see cref="SourceUnit"/>.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="path"/> is a <c>null</c> reference (<c>Nothing</c> in Visual Basic).</exception>
        public static SourceUnit SourceUnitFromFile(string path)
        {
            // The ScriptSource is unwrapped to its SourceUnit; a null path reaches the engine's
            // CreateScriptSourceFromFile unchanged.
            return HostingHelpers.GetSourceUnit(DefaultScriptEngine.CreateScriptSourceFromFile(path));
        }

        internal static SourceUnit SourceUnitFromText(string text)
        {
            return HostingHelpers.GetSourceUnit(DefaultScriptEngine.CreateScriptSourceFromString(text));
        }

        internal static SourceUnit SourceUnitFromText(string text, string path)
        {
            // The path only names the source for messages; the text itself is what gets read.
            return HostingHelpers.GetSourceUnit(DefaultScriptEngine.CreateScriptSourceFromString(text, path));
        }

        #region New Engine

        public static ScriptRuntime CreateRuntime()
        {
            // Unlike DefaultScriptEngine, every CreateRuntime call returns a fresh runtime, so
            // engines from it are independent of the singleton.
            return new ScriptRuntime(YamlLanguage.CreateRuntimeSetup(null));
        }

        public static ScriptRuntime CreateRuntime(IDictionary<string, object> options)
        {
            return new ScriptRuntime(YamlLanguage.CreateRuntimeSetup(options));
        }

        /// <summary>
        /// Creates a new <see cref="ScriptRuntime"/> with no host in the specified remote <see cref="AppDomain"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="domain"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="InvalidOperationException">Failed to check permissions associated with files referenced by the newly created <see cref="ScriptRuntime"/> due to insufficient permissions.</exception>
        /// <remarks>
        /// The method will load assemblies referenced by the language setup in the target domain. The host will be initialized in the remote <see cref="ScriptRuntime"/> by calling
        /// <see cref="ScriptHost.Initialize"/> on a <see cref="ScriptHost"/> of type specified in <see cref="ScriptRuntimeSetup.HostType"/>. 
        /// If the host setup code refers to objects that are not defined in referenced assemblies the method will throw.
        /// </remarks>
        public static ScriptRuntime CreateRuntime(AppDomain domain)
        {
            // Checked here so a null domain fails with ArgumentNullException before any setup is
            // built.
            ContractUtils.RequiresNotNull(domain, "domain");
            return ScriptRuntime.CreateRemote(domain, YamlLanguage.CreateRuntimeSetup(null));
        }

        /// <summary>
        /// Creates a new <see cref="ScriptRuntime"/> with no host in the specified remote <see cref="AppDomain"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="domain"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="InvalidOperationException">Failed to check permissions associated with files referenced by the newly created <see cref="ScriptRuntime"/> due to insufficient permissions.</exception>
        /// <remarks>
        /// The method will load assemblies referenced by the language setup in the target domain. The host will be initialized in the remote <see cref="ScriptRuntime"/> by calling
        /// <see cref="ScriptHost.Initialize"/> on a <see cref="ScriptHost"/> of type specified in <see cref="ScriptRuntimeSetup.HostType"/>. 
        /// If the host setup code refers to objects that are not defined in referenced assemblies the method will throw.
        /// </remarks>
        public static ScriptRuntime CreateRuntime(AppDomain domain, IDictionary<string, object> options)
        {
            ContractUtils.RequiresNotNull(domain, "domain");
            return ScriptRuntime.CreateRemote(domain, YamlLanguage.CreateRuntimeSetup(options));
        }

        public static ScriptEngine CreateEngine()
        {
            return GetEngine(CreateRuntime());
        }

        public static ScriptEngine CreateEngine(IDictionary<string, object> options)
        {
            return GetEngine(CreateRuntime(options));
        }

        /// <summary>
        /// Creates a new <see cref="ScriptEngine"/> with no host in the specified remote <see cref="AppDomain"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="domain"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="InvalidOperationException">Failed to check permissions associated with files referenced by the newly created <see cref="ScriptRuntime"/> due to insufficient permissions.</exception>
        /// <remarks>
        /// The method will load assemblies referenced by the language setup in the target domain. The host will be initialized in the remote <see cref="ScriptRuntime"/> by calling
        /// <see cref="ScriptHost.Initialize"/> on a <see cref="ScriptHost"/> of type specified in <see cref="ScriptRuntimeSetup.HostType"/>. 
        /// If the host setup code refers to objects that are not defined in referenced assemblies the method will throw.
        /// </remarks>
        public static ScriptEngine CreateEngine(AppDomain domain)
        {
            return GetEngine(CreateRuntime(domain));
        }

        /// <summary>
        /// Creates a new <see cref="ScriptEngine"/> with no host in the specified remote <see cref="AppDomain"/>.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="domain"/> is <c>null</c> (<c>Nothing</c> in Visual Basic).</exception>
        /// <exception cref="InvalidOperationException">Failed to check permissions associated with files referenced by the newly created <see cref="ScriptRuntime"/> due to insufficient permissions.</exception>
        /// <remarks>
        /// The method will load assemblies referenced by the language setup in the target domain. The host will be initialized in the remote <see cref="ScriptRuntime"/> by calling
        /// <see cref="ScriptHost.Initialize"/> on a <see cref="ScriptHost"/> of type specified in <see cref="ScriptRuntimeSetup.HostType"/>. 
        /// If the host setup code refers to objects that are not defined in referenced assemblies the method will throw.
        /// </remarks>
        public static ScriptEngine CreateEngine(AppDomain domain, IDictionary<string, object> options)
        {
            return GetEngine(CreateRuntime(domain, options));
        }

        public static ScriptEngine GetEngine(ScriptRuntime runtime)
        {
            // Works on any runtime whose setup registered YamlLanguageContext under this name, not
            // only on runtimes built by this class.
            return runtime.GetEngineByTypeName(typeof(YamlLanguageContext).AssemblyQualifiedName);
        }

        public static ScriptRuntimeSetup CreateRuntimeSetup(IDictionary<string, object> options)
        {
            ScriptRuntimeSetup setup = new ScriptRuntimeSetup();
            setup.LanguageSetups.Add(YamlLanguage.CreateLanguageSetup(options));
            return setup;
        }

        public static LanguageSetup CreateLanguageSetup(IDictionary<string, object> options)
        {
            var langContext = typeof(YamlLanguageContext).AssemblyQualifiedName;
            var langName = "Yaml";
            // Split(';') turns each literal into a one-element array, so a semicolon-separated
            // list would register several names or extensions.
            var setup = new LanguageSetup(langContext,
                langName,
                "Yaml".Split(';'),
                ".yaml".Split(';'));

            // A null options dictionary is allowed and leaves the language options empty.
            if (options != null)
            {
                foreach (var kvp in options)
                {
                    // Dictionary Add throws on a key already present in setup.Options.
                    setup.Options.Add(kvp.Key, kvp.Value);
                }
            }
            return setup;
        }
        #endregion
    }
}
