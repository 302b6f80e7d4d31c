/*
 * Picks the serialization surrogate for a type: dictionaries get the shared DictionarySurrogate,
 * and any other type is handed down the chained selector, if one is set.
 */
namespace CymeDex.Yaml.Serialization
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Selects DictionarySurrogate for dictionaries, and asks the selector chained to it for any
    /// other type.
    /// </summary>
    public class YamlSurrogateSelector : ISurrogateSelector
    {
        /// <summary>
        /// Null until ChainSelector is called.
        /// </summary>
        ISurrogateSelector _nextSelector;

        public void ChainSelector(ISurrogateSelector selector)
        {
            _nextSelector = selector;
        }

        public ISurrogateSelector GetNextSelector()
        {
            return _nextSelector;
        }

        public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
        {
            // Any type assignable to Globals.TypeOfIDictionary takes this branch; selector reports
            // this instance as the one that chose.
            if (Globals.TypeOfIDictionary.IsAssignableFrom(type))
            {
                selector = this;
                return DictionarySurrogate.Instance;
            }
            // The chained selector sets selector itself.
            if (_nextSelector != null)
                return _nextSelector.GetSurrogate(type, context, out selector);
            // With no surrogate found, YamlWriter.Preprocess records none for the type.
            selector = null;
            return null;
        }
    }
}
