/*
 * Checks the YAML text writer by writing objects to a StringWriter and parsing the text back with
 * the event parser. Shared references must become an anchor and an alias. Strings are quoted or
 * written as block scalars only where a plain scalar would read back differently. Surrogates found
 * through a selector chained onto the writer's own take over how chosen types are written. The
 * helpers write one value as an item whose static type is object and return all the text written
 * so far.
 */
namespace CymeDex.Yaml.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Runtime.Serialization;
    using CymeDex.Yaml.Serialization;
    using Xunit;

    public class WriterTests
    {
        static string Write(object value, YamlTextWriter writer, StringWriter text)
        {
            // The static type passed is object, so the form written depends on the value's runtime
            // type.
            writer.WriteItem(value, typeof(object));
            return text.ToString();
        }

        static string Write(object value)
        {
            var text = new StringWriter();
            return Write(value, new YamlTextWriter(text), text);
        }

        [Fact]
        public void Write_SharedSubDictionary_ReadsBackWithAnchorAndAlias()
        {
            var server = new Dictionary<string, object> { { "host", "example.org" }, { "port", "80" } };
            // The same server instance appears twice, so its second occurrence must come out as an
            // alias of an anchor placed on the first.
            var root = new Dictionary<string, object> { { "name", "demo" }, { "primary", server }, { "backup", server } };

            var events = EventLog.Parse(Write(root));

            Assert.Equal(new[] {
                "{", "name", "demo", "primary", "&A1", "{", "host", "example.org", "port", "80", "}",
                "backup", "*A1", "}", "..." }, events.ConvertAll(e => e.Replace("=tag:yaml.org,2002:str ", "")));
        }

        /// <summary>
        /// A "#" after a space, ": " or a trailing colon, a leading or trailing space, and a
        /// leading "[" or "- " each force double quotes, and a tab is escaped; text with line
        /// breaks becomes a literal block, "|+" when it ends in a newline and "|-" when it does
        /// not.
        /// </summary>
        [Theory]
        [InlineData("two words", "two words")]
        [InlineData("issue #5", "\"issue #5\"")]
        [InlineData("key: ", "\"key: \"")]
        [InlineData("ends with colon:", "\"ends with colon:\"")]
        [InlineData("trailing ", "\"trailing \"")]
        [InlineData("plain", "plain")]
        [InlineData(" leading", "\" leading\"")]
        [InlineData("a: b", "\"a: b\"")]
        [InlineData("multi\nline\n", "|+\n  multi\n  line")]
        [InlineData("multi\nline", "|-\n  multi\n  line")]
        [InlineData("it's", "it's")]
        [InlineData("back\\slash", "back\\slash")]
        [InlineData("tab\tin", "\"tab\\tin\"")]
        [InlineData("[x]", "\"[x]\"")]
        [InlineData("- dash", "\"- dash\"")]
        public void Write_StringValue_ReadsBackUnchanged(string value, string written)
        {
            // OrderedDictionary keeps k before z, so the read-back shows that k's written form
            // does not run into the entry after it.
            var yaml = Write(new OrderedDictionary { { "k", value }, { "z", "end" } });

            // The key is written double-quoted, and every value carries an explicit !!str tag.
            Assert.Contains("\"k\": !!str " + written + "\n", yaml);
            Assert.Equal(new[] { "k", value, "z", "end" }, EventLog.Scalars(EventLog.Parse(yaml)));
        }

        /// <summary>
        /// A caller's surrogate, found through a selector chained on the writer's own: a Version is
        /// written as a scalar, a string array as a flow sequence.
        /// </summary>
        class VersionSurrogate : YamlSurrogate, ISurrogateSelector
        {
            public StreamingContextStates State;
            protected override Uri BaseUri { get { return new Uri("tag:example.com,2024:"); } }

            public override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                // Records the state so the test can see that the writer passed its own context
                // through.
                State = context.State;
                var writer = context.YamlWriter();
                var items = obj as string[];
                if (items == null)
                {
                    writer.WriteScalar(obj.ToString(), GetUri(obj.GetType()));
                    return;
                }
                writer.BeginList(obj, null, true);
                // Each item goes back through WriteItem, so strings inside the list get the
                // writer's usual quoting.
                foreach (var item in items) writer.WriteItem(item, typeof(object));
                writer.EndList();
            }

            public override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                throw new NotSupportedException();
            }

            public void ChainSelector(ISurrogateSelector selector) { }
            public ISurrogateSelector GetNextSelector() { return null; }

            /// <summary>
            /// Only Version and string[] are claimed, and any other type gets null; selector is set
            /// to this as the selector that supplied the surrogate.
            /// </summary>
            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                return type == typeof(Version) || type == typeof(string[]) ? this : null;
            }
        }

        [Fact]
        public void Write_TypeOfChainedSelector_UsesItsSurrogateAndContext()
        {
            var text = new StringWriter();
            // The File state given here is the one the surrogate is expected to see.
            var writer = new YamlTextWriter(text, StreamingContextStates.File);
            var surrogate = new VersionSurrogate();
            writer.SurrogateSelector.ChainSelector(surrogate);

            var yaml = Write(new Dictionary<string, object> { { "version", new Version(1, 2) } }, writer, text);

            Assert.Equal(StreamingContextStates.File, surrogate.State);
            // The Version must come out as its ToString text, tagged with the surrogate's base URI
            // followed by the type's full name.
            Assert.Contains("=tag:example.com,2024:System.Version 1.2", EventLog.Parse(yaml));
        }

        [Fact]
        public void Write_FlowListAsKey_ReadsBackAsTheKey()
        {
            var text = new StringWriter();
            var writer = new YamlTextWriter(text);
            writer.SurrogateSelector.ChainSelector(new VersionSurrogate());

            // A string array is used as a key; reading back must give its items, then its value,
            // then the next entry.
            var yaml = Write(new OrderedDictionary { { new[] { "a", "b" }, "v" }, { "z", "end" } }, writer, text);

            Assert.Equal(new[] { "a", "b", "v", "z", "end" }, EventLog.Scalars(EventLog.Parse(yaml)));
        }
    }
}
