using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Decoded content of one source session, kept in a memory cache with a byte budget. An entry is
    /// keyed by the request's content key, its decoder identity and the content type; the least
    /// recently used entries leave first when the budget is exceeded, and content larger than the
    /// whole budget is returned without being kept.
    /// </summary>
    public sealed class ArenaRuntimeContentService : IArenaRuntimeContentService
    {
        private readonly object sync = new object();
        private readonly long budgetBytes;
        private readonly Dictionary<(ArenaContentKey Key, string Decoder, Type Type), LinkedListNode<Entry>> entries =
            new Dictionary<(ArenaContentKey Key, string Decoder, Type Type), LinkedListNode<Entry>>();
        // Most recently used first.
        private readonly LinkedList<Entry> recency = new LinkedList<Entry>();
        private long currentBytes;

        public ArenaRuntimeContentService(IArenaSourceSession sourceSession, long budgetBytes)
        {
            SourceSession = sourceSession ?? throw new ArgumentNullException(nameof(sourceSession));
            if (budgetBytes <= 0) throw new ArgumentOutOfRangeException(nameof(budgetBytes), "ARENA_CONTENT_CACHE_BUDGET_INVALID");
            this.budgetBytes = budgetBytes;
        }

        public IArenaSourceSession SourceSession { get; }

        public ArenaCacheSnapshot CacheSnapshot
        {
            get
            {
                lock (sync) return new ArenaCacheSnapshot(budgetBytes, currentBytes, entries.Count);
            }
        }

        public T Require<T>(ArenaContentRequest<T> request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var key = (request.Key, request.Decoder.Identity, typeof(T));
            lock (sync)
            {
                if (entries.TryGetValue(key, out var hit))
                {
                    recency.Remove(hit);
                    recency.AddFirst(hit);
                    return (T)hit.Value.Content;
                }
            }
            // Decoding runs outside the lock, so one slow decode does not hold up cached reads.
            var content = request.Decoder.Decode(SourceSession, request.Key);
            var bytes = request.Decoder.MeasureBytes(content);
            if (bytes < 0) throw new InvalidOperationException("ARENA_CONTENT_DECODER_MEASURE_NEGATIVE:" + request.Decoder.Identity);
            lock (sync)
            {
                // Another caller may have decoded the same content meanwhile: the first one kept wins.
                if (entries.TryGetValue(key, out var raced)) return (T)raced.Value.Content;
                if (bytes > budgetBytes) return content;
                while (currentBytes + bytes > budgetBytes && recency.Last != null)
                {
                    var oldest = recency.Last;
                    recency.RemoveLast();
                    entries.Remove(oldest.Value.Key);
                    currentBytes -= oldest.Value.Bytes;
                }
                entries[key] = recency.AddFirst(new Entry(key, content, bytes));
                currentBytes += bytes;
                return content;
            }
        }

        public void ClearCache()
        {
            lock (sync)
            {
                entries.Clear();
                recency.Clear();
                currentBytes = 0;
            }
        }

        private sealed record Entry((ArenaContentKey Key, string Decoder, Type Type) Key, object Content, long Bytes);
    }
}
