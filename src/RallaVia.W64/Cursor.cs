using System.Collections.Generic;

namespace RallaVia.W64 {
    /// <summary>
    /// A table of the machine (a registry key or a WMI class), read value by value.
    /// </summary>
    internal abstract record Cursor (string Name) : Variable.ICache {
        public abstract IReadOnlyDictionary<string, object> List ();

        public abstract object Find (string key);

        public abstract object Find (Variable key);

        public string? Get (string key) => Find(key)?.ToString();

        public string? Get (Variable key) => Find(key)?.ToString();
    }
}
