namespace CymeDex.Yaml.Serialization
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Writes the objects of a type as a YAML node tagged with a URI of that type.
    /// </summary>
    public abstract class YamlSurrogate : ISerializationSurrogate
    {
        protected abstract Uri BaseUri { get; }

        public abstract void GetObjectData(object obj, SerializationInfo info, StreamingContext context);

        public abstract object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector);

        /// <summary>
        /// BaseUri's text followed by the type's full name, escaped so that the tag holds only
        /// characters a tag may hold.
        /// </summary>
        public string GetUri(Type type)
        {
            return BaseUri.OriginalString + Uri.EscapeDataString(type.FullName);
        }
    }
}
