/*
 * Pulls the active YAML writer out of a StreamingContext by trying three sources in turn: the
 * Context object itself, the Writer of a YamlContext, and an IServiceProvider lookup. The first
 * source that yields a writer wins. If none does, ArgumentException is thrown, so callers never
 * receive null. YamlTextWriter repeats the same chain for the text-writer type.
 */
namespace CymeDex.Yaml.Serialization
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel.Design;
    using System.Runtime.Serialization;
    using Microsoft.Scripting.Utils;

    public static class StreamingContextExtensions {
        public static YamlWriter YamlWriter(this StreamingContext context) {
            YamlWriter writer = context.Context as YamlWriter;
            if (writer == null) {
                // Reached only when Context is not itself a YamlWriter.
                YamlContext yaml_context = context.Context as YamlContext;
                if (yaml_context != null)
                    writer = yaml_context.Writer;
            }
            if (writer == null) {
                // Falls back to asking a service provider for Globals.TypeOfYamlWriter.
                IServiceProvider service_provider = context.Context as IServiceProvider;
                if (service_provider != null)
                    writer = service_provider.GetService(Globals.TypeOfYamlWriter) as YamlWriter;
            }
            if (writer == null)
                throw new ArgumentException("Unable to convert context to YamlWriter");
            return writer;
        }

        public static YamlTextWriter YamlTextWriter(this StreamingContext context) {
            YamlTextWriter writer = context.Context as YamlTextWriter;
            if (writer == null) {
                // A YamlContext whose Writer is some other YamlWriter kind yields null here, and
                // the lookup moves on to the service provider.
                YamlContext yaml_context = context.Context as YamlContext;
                if (yaml_context != null)
                    writer = yaml_context.Writer as YamlTextWriter;
            }
            if (writer == null) {
                IServiceProvider service_provider = context.Context as IServiceProvider;
                if (service_provider != null)
                    writer = service_provider.GetService(Globals.TypeOfYamlTextWriter) as YamlTextWriter;
            }
            if (writer == null)
                throw new ArgumentException("Unable to convert context to YamlTextWriter");
            return writer;
        }
    }
}
