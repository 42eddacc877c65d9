/*
 * Runs WQL SELECT queries against the WMI class named by the cursor's Name. List merges every
 * returned instance's properties into one dictionary. Find reads one property from the first
 * instance, and the Variable overload passes non-null results through any formatter registered in
 * Format.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace RallaVia.W64 {
    internal record WMIC : Cursor {
        public Dictionary<string, Func<object, object>> Format = new () {
            {
                Device.LastBootUpTime.Name,
                value => {
                    var parts = ((string)value).Split('.');
                    // WMI datetime text has the form yyyyMMddHHmmss.mmmmmmsUUU. For example,
                    // ".123456+060" gives 123456 microseconds (1234560 ticks) and an offset of +60
                    // minutes.
                    long subsecond = long.Parse(parts[1][..6]);
                    int timeZoneOffset = int.Parse(parts[1][6..]);
                    return RallaVia.Format.RFC3339(
                        new DateTimeOffset(
                            DateTime.ParseExact(parts[0], "yyyyMMddHHmmss", null)
                            .AddTicks(subsecond * 10),
                            TimeSpan.FromMinutes(timeZoneOffset))
                    );
                }
            },
        };

        public WMIC (string Name) : base(Name) { }

        public override IReadOnlyDictionary<string, object> List () {
            Dictionary<string, object> HWInfo = new ();
            using ManagementObjectSearcher WMICS = new (string.Join(' ', "SELECT", "*", "FROM", Name));
            foreach (ManagementBaseObject item in WMICS.Get()) {
                // Add throws on a repeated property name, so several returned instances cannot be
                // merged.
                foreach (PropertyData element in item.Properties)
                    HWInfo.Add(element.Name, element.Value);
            }
            return HWInfo;
        }

        public override object Find (string key) {
            using ManagementObjectSearcher WMICS = new (string.Join(' ', "SELECT", key, "FROM", Name));
            // An empty result skips the loop and returns null.
            foreach (ManagementBaseObject item in WMICS.Get())
                return item[key];
            return null;
        }

        public override object Find (Variable key) {
            object value = Find(key.Name);
            if (value is null) return null;
            return Format.TryGetValue(key.Name, out var method)
                ? method(value)
                : value;
        }
    }
}
