/*
 * Validates metric registrations and remembers, per name, the first kind and ordered label-key
 * list seen; later calls with the same name must repeat that shape exactly or throw. Accept checks
 * the name pattern, label count and non-empty keys and values before taking the lock, so invalid
 * input never reaches the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TalmeVio.Logging
{
    public sealed class MetricCatalog
    {
        /// <summary>
        /// A lowercase letter first, then lowercase letters, digits or underscores: "http_requests"
        /// passes, while "Http" and "2xx" fail.
        /// </summary>
        private static readonly Regex NamePattern = new Regex("^[a-z][a-z0-9_]*$", RegexOptions.Compiled);
        private sealed class MetricShape
        {
            public MetricShape(MetricKind kind, string[] keys)
            {
                Kind= kind;
                Keys= keys;
            }
            public MetricKind Kind { get; }
            public string[] Keys { get; }
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, MetricShape> _shapes =
            new Dictionary<string, MetricShape>();

        public void Accept(
            MetricKind kind,
            string name,
            (string Key, string Value)[] labels,
            int maxLabels)
        {
            if (name == null || !NamePattern.IsMatch(name))
            {
                throw new ArgumentException(
                    "Metric name must match ^[a-z][a-z0-9_]*$.",
                    nameof(name));
            }

            // A null label array counts as no labels, so a metric registered with null and one
            // with an empty array have the same shape.
            labels = labels ?? new(string Key, string Value)[0];

            if (labels.Length > maxLabels)
            {
                throw new ArgumentException(
                    "Too many labels for " + kind + ".",
                    nameof(labels));
            }

            // Only keys go into the shape; label values can differ on every call.
            var keys = new string[labels.Length];

            for (var i = 0; i < labels.Length; i++)
            {
                if (string.IsNullOrEmpty(labels[i].Key) ||
                    string.IsNullOrEmpty(labels[i].Value))
                {
                    throw new ArgumentException(
                        "Label key and value are required.",
                        nameof(labels));
                }

                keys[i] = labels[i].Key;
            }

            // Lookup and insert share one lock, so two concurrent first calls for a name cannot
            // both register different shapes; the first one wins.
            lock (_gate)
            {
                if (!_shapes.TryGetValue(name, out var shape))
                {
                    _shapes[name] = new MetricShape(kind, keys);
                    return;
                }

                if (shape.Kind != kind ||
                    !SameKeys(shape.Keys, keys))
                {
                    throw new InvalidOperationException(
                        "Metric '" + name + "' is already registered " +
                        "with a different shape.");
                }
            }
        }

        /// <summary>
        /// Order and case both matter: keys ("a","b") do not match ("b","a") or ("A","b").
        /// </summary>
        private static bool SameKeys(string[] left, string[] right)
        {
            if (left.Length != right.Length)
                return false;

            for (var i = 0; i < left.Length; i++)
            {
                if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

    }
}
