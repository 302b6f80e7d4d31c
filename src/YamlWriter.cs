namespace CymeDex.Yaml {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.Serialization;
	using CymeDex.Yaml.Serialization;

	/// <summary>
	/// Base of the YAML writers: the nodes they write, and the tags, anchors and surrogates found
	/// for an object graph before it is written.
	/// </summary>
	public abstract class YamlWriter {
		/// <summary>
		/// A tag URI is split after the last of these into a prefix, written once as a %TAG handle,
		/// and a local name.
		/// </summary>
		protected static readonly char[] s_uriBreakCharacters = { ':', '/', '#', ',' };

		/// <summary>Tag prefix → handle.</summary>
		protected Dictionary<string, string> _namespaces;
		/// <summary>Tag URI → the tag written for it.</summary>
		protected Dictionary<string, string> _tags = new Dictionary<string, string>();
		/// <summary>Object met more than once → its anchor name, null until it is written.</summary>
		protected Dictionary<object, string> _anchors;
		protected Dictionary<Type, YamlSurrogate> _surrogates = new Dictionary<Type, YamlSurrogate>();
		protected StreamingContext _streamingContext;

		private ISurrogateSelector _surrogateSelector = new YamlSurrogateSelector();
		public ISurrogateSelector SurrogateSelector {
			get { return _surrogateSelector; }
		}
		public bool AnchorStrings = false;

		protected YamlWriter(StreamingContextStates contextStates) {
			_streamingContext = new StreamingContext(contextStates, this);
		}

		public abstract void WriteLine();
		public abstract void WriteComment(string comment, bool indented);
		public abstract void WriteScalar(object value, string tagUri);
		public abstract void WriteItem(object value, Type impliedType);
		public abstract void WriteKey(object value, Type impliedType);
		public abstract bool BeginList(object value, string tagUri, bool flowRequested);
		public abstract void EndList();
		public abstract bool BeginMap(object value, string tagUri, bool flowRequested);
		public abstract void EndMap();

		protected void AddTag(string uri, string tag) {
			_tags[uri] = tag;
		}

		/// <summary>
		/// Walks the graph of value: finds a surrogate for each type in it, and lists each object
		/// reached more than once in _anchors.
		/// </summary>
		protected void Preprocess(object value, Type impliedType) {
			_anchors = new Dictionary<object, string>();
			Preprocess(value, new HashSet<object>());
		}

		private void Preprocess(object value, HashSet<object> visited) {
			if (value == null || value is string && !AnchorStrings) return;
			if (!visited.Add(value)) {
				_anchors[value] = null;
				return;
			}
			if (value is string) return;

			var type = value.GetType();
			if (!_surrogates.ContainsKey(type)) {
				ISurrogateSelector selector;
				var surrogate = SurrogateSelector.GetSurrogate(type, _streamingContext, out selector) as YamlSurrogate;
				if (surrogate != null) _surrogates.Add(type, surrogate);
			}
			var dictionary = value as IDictionary;
			if (dictionary != null) {
				foreach (DictionaryEntry entry in dictionary) {
					Preprocess(entry.Key, visited);
					Preprocess(entry.Value, visited);
				}
			}
		}
	}
}
