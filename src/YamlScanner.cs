using System;
using System.Collections.Generic;

namespace CymeDex.Yaml {
    /// <summary>
    /// The concrete YAML scanner: keeps the nesting of scan states on a stack.
    /// </summary>
    [CLSCompliant(false)]
    public class YamlScanner : AbstractYamlScanner {
        private readonly Stack<ScanState> _states = new Stack<ScanState>();

        public YamlScanner() {
        }

        protected override int StateDepth {
            get { return _states.Count; }
        }

        protected override void PushState(ScanState state) {
            _states.Push(state);
        }

        protected override ScanState PopState() {
            return _states.Pop();
        }
    }
}
