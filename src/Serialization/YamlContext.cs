namespace CymeDex.Yaml.Serialization
{
    /// <summary>
    /// A StreamingContext's context object that carries the writer to the surrogates.
    /// </summary>
    public class YamlContext
    {
        public YamlWriter Writer { get; set; }
    }
}
