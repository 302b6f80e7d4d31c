/*
 * Writes any IDictionary as a YAML map through the YamlWriter carried by the streaming context.
 * The map is tagged with a URI that GetUri builds from the object's type. One shared instance is
 * exposed through Instance, and the constructor is private.
 */
namespace CymeDex.Yaml.Serialization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using Microsoft.Scripting;
    using Microsoft.Scripting.Runtime;
    using Microsoft.Scripting.Utils;

    [DebuggerDisplay("DictionarySurrogate")]
    public sealed class DictionarySurrogate : YamlSurrogate
    {
        /// <summary>
        /// Base of the dictionary tag, returned by BaseUri.
        /// </summary>
        static Uri s_baseUri = new Uri("tag:cymedex.net,2009:dictionary,");
        static DictionarySurrogate _instance = new DictionarySurrogate();

        private DictionarySurrogate() { }

        protected override Uri BaseUri
        {
            get { return s_baseUri; }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public sealed override void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var writer = context.YamlWriter();
            var dictionary = obj as IDictionary;
            if (dictionary == null) throw new ArgumentNullException("obj");
            // Entries are written only when BeginMap returns true; otherwise nothing more is
            // emitted and EndMap is not called.
            if (writer.BeginMap(obj, GetUri(obj.GetType()), false))
            {
                try
                {
                    var enumerator = dictionary.GetEnumerator();
                    // Entries go out in the dictionary's own enumeration order, each key
                    // immediately followed by its value.
                    while (enumerator.MoveNext())
                    {
                        writer.WriteKey(enumerator.Key, Globals.TypeOfObject);
                        writer.WriteItem(enumerator.Value, Globals.TypeOfObject);
                    }
                }
                finally
                {
                    // Runs even when a key or value write throws, so the map opened above is
                    // closed.
                    writer.EndMap();
                }
            }
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public sealed override object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            throw new NotImplementedException();
        }

        public static DictionarySurrogate Instance
        {
            get { return _instance; }
        }
    }
}
