/*
 * Builds a content identity from a kind, an asset ID and an optional variant, normalizing each
 * text part by trimming, turning backslashes into forward slashes and upper-casing, so spellings
 * that differ only in those ways compare equal under record-struct equality and print the same.
 */
using System;
using System.Linq;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Domain-neutral identity for parsed Arena content. Loaders and mounted-source
    /// integration code must build this key before asking the cache for a value.
    /// </summary>
    public readonly record struct ArenaContentKey : IEquatable<ArenaContentKey>
    {
        public ArenaContentKey(ArenaContentKind kind, string assetId, string? variant = null)
        {
            if (string.IsNullOrWhiteSpace(assetId))
            {
                throw new ArgumentException("Arena content asset ID is required.", nameof(assetId));
            }

            Kind = kind;
            AssetId = NormalizeComponent(assetId);
            // A null or blank variant becomes the empty string, which ToString then leaves out.
            Variant = string.IsNullOrWhiteSpace(variant) ? string.Empty : NormalizeComponent(variant);
        }

        public ArenaContentKind Kind { get; }

        public string AssetId { get; }

        public string Variant { get; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Variant)
                ? $"{Kind}:{AssetId}"
                : $"{Kind}:{AssetId}:{Variant}";
        }

        private static string NormalizeComponent(string value)
        {
            // For example " maps\Start.mif " becomes "MAPS/START.MIF"; a tab at either end is
            // trimmed away, but a tab inside the value still throws.
            var normalized = value.Trim().Replace('\\', '/').ToUpperInvariant();
            if (normalized.Any(char.IsControl))
            {
                throw new ArgumentException("Arena content key contains a control character.", nameof(value));
            }

            return normalized;
        }
    }
}
