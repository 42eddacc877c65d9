/*
 * Reads values from the HKEY_LOCAL_MACHINE subkey whose path is the cursor's Name, reopening that
 * key on each call.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace RallaVia.W64 {
    internal record HKLM : Cursor {
        public HKLM (string Name) : base(Name) { }

        public override IReadOnlyDictionary<string, object> List () {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(Name);
            // A missing subkey leaves key null, so the chain yields null and an empty dictionary
            // is returned instead.
            return key?.GetValueNames()
                .ToDictionary(k => k,v => key.GetValue(v))
                ?? new Dictionary<string, object>();
        }

        public override object Find (string key) {
            using RegistryKey self = Registry.LocalMachine.OpenSubKey(Name);
            return self?.GetValue(key, null);
        }

        public override object Find (Variable key) =>
            Find(key.Name);
    }
}
