/*
 * Serializes object graphs as YAML 1.2 text onto a TextWriter, one document per top-level
 * WriteItem call. A chain of Level records tracks each open node's indent column, block or flow
 * style, node count and key state: the current level, its parent, and older ancestors kept on
 * _levels. BeginList, BeginMap and WriteScalar push a level, and EndList, EndMap and the end of
 * WriteScalar pop it. Non-string objects go to a registered surrogate whose GetObjectData is
 * expected to call back into WriteKey, WriteItem and the Begin/End methods. Tag URIs are shortened
 * to handles, emitting %TAG directives before the document's "---" marker, and objects listed in
 * _anchors get an "&" anchor the first time and a "*" alias afterwards.
 */
namespace CymeDex.Yaml {
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Collections;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	public class YamlTextWriter : YamlWriter {
		public enum TaggingOption {
			Never, WhenNeeded, Always
		}
		/// <summary>
		/// State of one open node; spaces is the column its lines are indented to.
		/// </summary>
		protected class Level {
			internal LevelMode mode;
			internal int spaces;
			/// <summary>
			/// Counts nodes written at this level, keys and values alike for a map, so an odd count
			/// in a map means a key is waiting for its value.
			/// </summary>
			internal int nodeCount;
			internal readonly bool flow;
			/// <summary>
			/// Set when a collection is the first thing written as a map key, so its End method can
			/// start a new line for the ": " that follows.
			/// </summary>
			internal bool wasComplexKey = false;
			/// <summary>
			/// True only while WriteKey is writing a key's node, which lets a nested collection
			/// know it is a complex key.
			/// </summary>
			internal bool writingKey = false;
			internal Level(int indent, LevelMode status, bool inline) {
				flow = inline;
				spaces = indent;
				mode = status;
			}
		}
		internal const string DefaultLocalPrefix = "t:";
		[CLSCompliant(false)]
		protected const ushort maxObjectCount = 100;

		/// <summary>
		/// Counter behind generated tag handles "!H1!", "!H2!" and so on.
		/// </summary>
		private int _handleNumber = 0;
		/// <summary>
		/// The level enclosing _level; older ancestors sit on _levels, so PushLevel and PopLevel
		/// must stay paired.
		/// </summary>
		private Level _parent;
		private Level _level;
		private Stack<Level> _levels;
		internal TextWriter _writer;
		private Dictionary<Type, string> _predefinedTags;

		public StreamingContext Context {
			get { return _streamingContext; }
		}
		/// <summary>
		/// Counter behind anchor names "A1", "A2" and so on, shared across documents.
		/// </summary>
		private int _anchorNumber = 0;
		public bool ExplicitTyping = false;
		public bool EmitPause = true;

		public YamlTextWriter(TextWriter writer) : this(writer, StreamingContextStates.All) { }
		public YamlTextWriter(TextWriter writer, StreamingContextStates contextStates) : base(contextStates) {
			Utility.ValidateArgumentNotNull(writer, "writer");

			Settings = new YamlWriterSettings();

			_namespaces = new Dictionary<string, string>();
			// Core-schema URIs print as "!!" handles and the local prefix as "!".
			_namespaces.Add("tag:yaml.org,2002:", "!!");
			_namespaces.Add(DefaultLocalPrefix, "!");
			_writer = writer;
			// The root starts one indent step left of column 0, so a top-level collection pushed
			// at spaces + IndentSize lands at column 0.
			_level = _parent = new Level(-Settings.IndentSize, LevelMode.Empty, false);
			_levels = new Stack<Level>();
		}

		internal enum LevelMode { Empty, Stream, Sequence, Map, String, Ended }

		public YamlWriterSettings Settings { get; set; }
		public YamlWriterSettings YamlWriterSettings { get; set; }

		private void Indent(int count) { _writer.WriteSpaces(count); }

		public override void WriteLine() { _writer.WriteLine(); }
		public override void WriteComment(string comment, bool indented) {
			if (indented) IndentLine();
			_writer.Write("# ");
			_writer.Write(comment);
		}

		private void WriteTagDirective(string handle, string uriPrefix) {
			Utility.ValidateArgumentNotNull(handle, "handle");
			Utility.ValidateArgumentNotNull(uriPrefix, "uriPrefix");
			// A single "!" passes, since its first and last characters are the same.
			if (handle.Length < 1 || handle[0] != '!' || handle[handle.Length - 1] != '!')
				throw new ArgumentException("handle must start and end with '!'", "handle");
			// Directives may only appear between documents, never inside a node.
			switch (_level.mode) {
			case LevelMode.Empty:
			case LevelMode.Stream:
			case LevelMode.Ended:
				break;
			default:
				throw new InvalidOperationException("Too late to write directives");
			}
			// Emits "%YAML 1.2" (or closes the previous document) first so it precedes the %TAG
			// line; Dictionary.Add throws if the prefix already has a handle.
			WriteYamlDirective();
			_namespaces.Add(uriPrefix, handle);
			_writer.WriteLine();
			_writer.Write("%TAG {0} {1}", handle, uriPrefix);
		}
		private string WriteTagDirective(string uriPrefix) {
			var handle = GenerateHandleFor(uriPrefix);
			WriteTagDirective(handle, uriPrefix);
			return handle;
		}
		private void WriteYamlDirective() {
			switch (_level.mode) {
			case LevelMode.Empty:
				// First directive of the stream; later calls in Stream mode write nothing.
				_writer.Write("%YAML 1.2");
				_level.mode = LevelMode.Stream;
				break;
			// After a finished document, the "..." end marker separates it from the next
			// document's directives.
			case LevelMode.Ended:
				_writer.WriteLine();
				_writer.WriteLine("...");
				_level.mode = LevelMode.Stream;
				break;
			case LevelMode.Stream: break;
			}
		}
		/// <summary>
		/// Dictionary.Add throws if a type is registered twice.
		/// </summary>
		private void AddPredefinedTag(string s, params Type[] types) {
			string tag = "tag:yaml.org,2002:" + s;
			foreach (Type t in types) _predefinedTags.Add(t, tag);
		}
		private void InitializeTags () {
			_predefinedTags = new Dictionary<Type, string>();
			AddPredefinedTag("str", Globals.TypeOfString);
			AddPredefinedTag("bool", typeof(bool));
			AddPredefinedTag("float", typeof(float), typeof(double));
			AddPredefinedTag("int", typeof(Int16), typeof(Int32), typeof(Int64), typeof(UInt16), typeof(UInt32), typeof(UInt64), typeof(SByte), typeof(Byte));
			AddPredefinedTag("binary", typeof(byte[]), typeof(sbyte[]));
			AddPredefinedTag("timestamp", typeof(DateTime));
			AddPredefinedTag("seq", typeof(object[]));
			AddPredefinedTag("map", typeof(Hashtable));
		}
		/// <summary>
		/// True only for line feed and carriage return.
		/// </summary>
		private static bool IsBreak(char c) {
			switch (c) {
			case '\n':
			case '\r':
				return true;
			}
			return false;
		}
		/// <summary>
		/// Writes one scalar in its own String level, indented one step deeper unless in flow
		/// style.
		/// </summary>
		public override void WriteScalar(object value, string tagUri) {
			PushLevel(_level.spaces + (_level.flow ? 0 : Settings.IndentSize), LevelMode.String, _level.flow);

			try {
				WriteTag(tagUri);
				if (_levels.Count == 0)
					_writer.WriteLine();
				// && binds tighter than ||: a map key (odd count, since WriteNode has already
				// counted it) or any flow scalar is double-quoted; map values and sequence items
				// take the default style.
				if (_parent.mode == LevelMode.Map && (_parent.nodeCount % 2) == 1 || _level.flow) {
					Scalar.WriteDoubleQuoted(_writer, 0, value.ToString(), _level.spaces);
				} else {
					Scalar.EmitScalar(this, Scalar.Style.Default, 0, Scalar.Chomping.Keep, value.ToString(), _level.flow, _level.spaces);
				}
			} finally {
				PopLevel();
			}
		}
		/// <summary>
		/// Counts the node before writing it, which the key/value parity checks in WriteScalar and
		/// EndMap depend on.
		/// </summary>
		private void WriteNode(object obj, Type impliedType) {
			_level.nodeCount++;
			if (obj == null) {
				_writer.Write("~");
				return;
			}
			string tag;
			// A null entry in _anchors means the object is shared but not yet written: it receives
			// a name here and becomes an alias on every later visit.
			if (_anchors != null && _anchors.TryGetValue(obj, out tag)) {
				if (tag != null) {
					_writer.Write("*{0} ", tag);
					return;
				}
				tag = String.Format("A{0}", ++_anchorNumber);
				_anchors[obj] = tag;
				_writer.Write("&{0} ", tag);
			}

			if (obj is String) {
				WriteScalar(obj, "tag:yaml.org,2002:str");
			} else {
				Type type = obj.GetType();
				CymeDex.Yaml.Serialization.YamlSurrogate surrogate;
				// Every non-string, non-null object needs a surrogate for its exact runtime type,
				// or an ArgumentException is thrown.
				if (!_surrogates.TryGetValue(type, out surrogate)) {
					throw new ArgumentException(String.Format("No Surrogate for type {0}", type.FullName));
				}
				surrogate.GetObjectData(obj, null, _streamingContext);
			}

			if (_parent == null) _writer.WriteLine();
		}
		/// <summary>
		/// At document level this writes one whole document; inside a map it writes the value after
		/// WriteKey's ": ", and inside a sequence it writes one "- " item.
		/// </summary>
		public override void WriteItem(object value, Type impliedType) {
			switch (_level.mode) {
			case LevelMode.Empty:
			case LevelMode.Stream:
			case LevelMode.Ended:
				WriteYamlDirective();
				// Preprocess runs first, then each surrogate's tag is resolved, so any %TAG
				// directives are written before "---".
				Preprocess(value, impliedType);
				foreach (var type in _surrogates.Keys) {
					var uri = _surrogates[type].GetUri(type);
					var tag = TagFor(uri);
					AddTag(uri, tag);
				}
				_writer.WriteLine();
				_writer.Write("--- ");
				WriteNode(value, impliedType);
				_level.mode = LevelMode.Ended;
				break;
			case LevelMode.Map:
				// writeMappingValue
				WriteNode(value, impliedType);
				break;
			case LevelMode.Sequence:
				WriteSequencePrefix();
				WriteNode(value, impliedType);
				break;
			}
		}

		/// <summary>
		/// Writes the separator before a sequence item: ", " between flow items, otherwise a new
		/// line and "- ".
		/// </summary>
		private void WriteSequencePrefix() {
			if (_level.flow) {
				if (_level.nodeCount > 0) {
					_writer.Write(", ");
				}
			} else {
				// A block list as a map key is marked with "?"; as a map value its indent drops to
				// the map's own column.
				if (_parent.mode == LevelMode.Map && _level.nodeCount == 0) {
					// First list item in a map.
					if (_parent.writingKey) {
						_level.wasComplexKey = true;
						_writer.Write('?');
					} else {
						// Cheat; convert to previous parent's level so that WriteKey() will not indent
						_level.spaces = _parent.spaces;
					}
				} else if (_parent.mode == LevelMode.Sequence && _level.nodeCount == 0) {
					// This is not the top sequence level. Only the first item needs to be checked
					var embeddedIndent = _level.spaces - _parent.spaces - 2;
					if (embeddedIndent >= 0) {
						Indent(embeddedIndent);
						_writer.Write("- ");
						return;
					}
				}
				IndentLine();
				_writer.Write("- ");
			}
		}

		/// <summary>
		/// Puts the first key of a map nested in a sequence on the same line as its "- ", padding
		/// to the map's column.
		/// </summary>
		private void ShortcutIndent() {
			var embeddedIndent = _level.spaces - _parent.spaces - 2;
			Indent(embeddedIndent);
		}
		public override void WriteKey(object value, Type impliedType) {
			_level.writingKey = true;
			if (_level.flow) {
				// nodeCount above zero means at least one pair is already written.
				if (_level.nodeCount > 0) {
					_writer.Write(", ");
				}
			}
			if (_parent.writingKey && _level.nodeCount == 0) {
				_level.wasComplexKey = true;
				_writer.Write('?');
			}
			// The first key of a map inside a sequence stays on the "- " line; every other key
			// starts a new line.
			if (_parent.mode == LevelMode.Sequence && _level.nodeCount == 0) {
				ShortcutIndent();
			} else IndentLine();
			WriteNode(value, impliedType);
			_level.writingKey = false;
			_writer.Write(": ");
		}


		public override bool BeginList(object value, string tagUri, bool flowRequested) {
			// Once a level is in flow style, every nested collection stays in flow style.
			flowRequested |= _level.flow;


			PushLevel(_level.spaces + Settings.IndentSize, LevelMode.Sequence, flowRequested);
			// A written tag moves the collection's content to a new line unless CompactNesting is
			// set.
			if (WriteTag(tagUri) && !Settings.CompactNesting) IndentLine();
			if (flowRequested) _writer.Write('[');

			return true;
		}
		public override void EndList() {
			if (_level.mode != LevelMode.Sequence)
				throw new InvalidOperationException("EndList called in state" + _level.mode);
			// Read before PopLevel discards the level.
			var hasComplexKey = _level.wasComplexKey;
			if (_level.flow)
				_writer.Write(']');
			else if (_level.nodeCount == 0) _writer.Write("[]");
			PopLevel();
			// Puts the map's ": " on its own line after a complex key.
			if (hasComplexKey) IndentLine();
		}
		public override bool BeginMap(object value, string tagUri, bool flowRequested) {
			flowRequested |= _level.flow;


			PushLevel(_level.spaces + Settings.IndentSize, LevelMode.Map, flowRequested);

			if (WriteTag(tagUri) && !Settings.CompactNesting) IndentLine();
			if (flowRequested) _writer.Write('{');
			return true;
		}
		public override void EndMap() {
			if (_level.mode != LevelMode.Map)
				throw new InvalidOperationException("EndMap called in state" + _level.mode);
			var hasComplexKey = _level.wasComplexKey;
			if (_level.flow)
				_writer.Write('}');
			else if (_level.nodeCount == 0) _writer.Write("{}");
			else if (_level.nodeCount % 2 == 1) _writer.Write(": ");
			PopLevel();
			if (hasComplexKey) IndentLine();
		}
		private void IndentLine() {
			_writer.WriteLine();
			Indent(_level.spaces);
		}
		private void WriteMapValue(object obj, Type impliedType) {
			_writer.Write(": ");
			WriteNode(obj, impliedType);
		}
		/// <summary>
		/// The old parent goes onto the stack and the current level becomes the parent.
		/// </summary>
		private void PushLevel(int indent, LevelMode status, bool inline) {
			_levels.Push(_parent);
			_parent = _level;
			_level = new Level(indent, status, inline);
		}
		private void PopLevel() {
			_level = _parent;
			_parent = _levels.Pop();
		}

		/// <summary>
		/// Turns a tag URI into "handle localName " with a trailing space, writing a %TAG directive
		/// for any prefix with no handle yet.
		/// </summary>
		private string TagFor(string uri) {
			string tag;
			if (_tags.TryGetValue(uri, out tag)) return tag;

			Utility.ValidateArgument(uri.Length > 1, "Invalid URI Length", "uri");

			// The prefix keeps the break character; if the split falls after the final colon of
			// "tag:yaml.org,2002:str", the result is "!!" + "str" + " ".
			var splitTest = uri.LastIndexOfAny(s_uriBreakCharacters);
			var prefix = uri.Substring(0, splitTest + 1);
			var localName = uri.Substring(splitTest + 1);
			string handle;

			if (!_namespaces.TryGetValue(prefix, out handle)) {
				handle = WriteTagDirective(prefix);
			}
			tag = String.Concat(handle, localName, ' ');
			return tag;
		}
		private string GenerateHandleFor(string uriPrefix) {
			return String.Format("!H{0}!", ++_handleNumber);
		}
		/// <summary>
		/// Returns true when a tag was written, which Begin methods use to decide on a line break.
		/// </summary>
		private bool WriteTag (string uri) {
			if (uri != null) {
				var tag = TagFor(uri);
				if (tag != null)
					_writer.Write(tag);
				else
					_writer.Write("!<{0}> ", uri);
				return true;
			}
			return false;
		}

		#region Debug support
		/// <summary>
		/// For a StringWriter, ToString returns all the text written so far.
		/// </summary>
		private string DebugText { get { return _writer.ToString(); } }
		private static TraceSource _tracer = new TraceSource("YamlWriter", SourceLevels.Information);
		#endregion
	}
}
