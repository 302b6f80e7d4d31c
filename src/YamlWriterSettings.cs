namespace CymeDex.Yaml {
	/// <summary>
	/// Layout settings of a <see cref="YamlTextWriter"/>.
	/// </summary>
	public class YamlWriterSettings {
		/// <summary>
		/// Spaces added for each nesting level.
		/// </summary>
		public int IndentSize { get; set; } = 2;

		/// <summary>
		/// When set, a tagged collection starts on the line of its tag.
		/// </summary>
		public bool CompactNesting { get; set; }
	}
}
