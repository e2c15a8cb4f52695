using System;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Couples one stable content key with the decoder identity allowed to create it.
    /// </summary>
    public sealed class ArenaContentRequest<T>
    {
        public ArenaContentRequest(ArenaContentKey key, IArenaContentDecoder<T> decoder)
        {
            Key = key;
            Decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
            // The identity is checked here, so a decoder without one fails when the request is
            // built rather than later.
            if (string.IsNullOrWhiteSpace(decoder.Identity))
            {
                throw new ArgumentException("Arena content decoder identity is required.", nameof(decoder));
            }
        }

        public ArenaContentKey Key { get; }

        public IArenaContentDecoder<T> Decoder { get; }
    }
}
