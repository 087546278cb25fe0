/*
 * Holds one metric event as a map from field names to typed values and renders it as compact
 * JSON-style text. JsonString wraps the top-level fields in a Map, and Write walks the value tree
 * recursively, writing each Map's members in ordinal key order, so events with the same fields
 * give the same text whatever their insertion order. LiveMetricValue is a closed set of records
 * whose nested Map compares by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValneLio.Live.Metrics
{
    /// <summary>
    /// One parsed metric event: named fields holding integers, reals, booleans, strings,
    /// nulls or nested objects.
    /// </summary>
    public sealed class LiveMetricEvent
    {
        internal LiveMetricEvent(IReadOnlyDictionary<string, LiveMetricValue> fields)
        {
            Fields = fields;
        }

        public IReadOnlyDictionary<string, LiveMetricValue> Fields { get; }
        /// <summary>
        /// Returns null when the key is absent rather than throwing.
        /// </summary>
        public LiveMetricValue? this[string key] => Fields.GetValueOrDefault(key);

        /// <summary>Members sorted by ordinal key order.</summary>
        public string JsonString
        {
            get
            {
                var sb = new StringBuilder();
                Write(sb, new LiveMetricValue.Map(Fields));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each case appends one token, and a Map recurses once per member, so recursion depth
        /// follows the nesting depth of Maps.
        /// </summary>
        private static void Write(StringBuilder sb, LiveMetricValue value)
        {
            switch (value) {
                case LiveMetricValue.Int v:
                    sb.Append(v.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case LiveMetricValue.Double v:
                    // The "R" format gives text that parses back to the same double, for example
                    // 0.1 becomes "0.1", and the invariant culture keeps '.' as the decimal
                    // separator in every locale.
                    sb.Append(
                          v.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    break;
                case LiveMetricValue.Bool v:
                    sb.Append(v.Value ? "true" : "false");
                    break;
                case LiveMetricValue.String v:
                    sb.Append('"').Append(v.Value).Append('"');
                    break;
                case LiveMetricValue.Null:
                    sb.Append("null");
                    break;
                case LiveMetricValue.Map v:
                    sb.Append('{');
                    // The flag puts a comma before every member but the first, so keys "a" and "b"
                    // give {"a":…,"b":…} with no trailing comma.
                    var first = true;
                    // Ordinal order compares code points, so "B" sorts before "a".
                    foreach (var key in v.Values.Keys.OrderBy(k => k, StringComparer.Ordinal)) {
                        if (!first) {
                            sb.Append(',');
                        }
                        first = false;

                        sb.Append('"').Append(key).Append("\":");
                        Write(sb, v.Values[key]);
                    }

                    sb.Append('}');
                    break;
            }
        }

        public override string ToString() => JsonString;
    }

    /// <summary>
    /// One parsed metric value: an integer, double, boolean, string, null or a nested object.
    /// </summary>
    public abstract record LiveMetricValue
    {
        /// <summary>
        /// Only the nested records can derive from this type, so Write's switch has a case for
        /// every kind of value.
        /// </summary>
        private LiveMetricValue()
        {
        }

        public sealed record Int(long Value) : LiveMetricValue;
        public sealed record Double(double Value) : LiveMetricValue;
        public sealed record Bool(bool Value) : LiveMetricValue;
        public sealed record String(string Value) : LiveMetricValue;
        public sealed record Null : LiveMetricValue;

        public sealed record Map(
              IReadOnlyDictionary<System.String, LiveMetricValue> Values)
              : LiveMetricValue
        {
            /// <summary>
            /// Equal counts plus every key found in the other map with an equal value means both
            /// maps have the same key set; member order plays no part.
            /// </summary>
            public bool Equals(Map? other) => other is not null
                                              && Values.Count == other.Values.Count
                                              && Values.All(p => other.Values.TryGetValue(p.Key,
                                                        out var v)
                                                                 && Equals(p.Value, v));

            /// <summary>
            /// Hashing only the count stays consistent with Equals, because equal maps have equal
            /// counts, but maps of the same size share a hash.
            /// </summary>
            public override int GetHashCode() => Values.Count;
        }
    }
}
