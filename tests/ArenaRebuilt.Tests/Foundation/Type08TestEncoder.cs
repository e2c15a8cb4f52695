/*
 * Builds type-08 streams for tests. Literal and Copy append bits in call order, and ToArray packs
 * them. Each byte or copy length is sent as its leaf's path in an adaptive Huffman tree, and
 * Promote updates that tree after every symbol the way a decoder does, so the two trees stay in
 * step. A copy then adds its distance.
 */
namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Test-side writer of the original type-08 stream (adaptive Huffman over 314 symbols plus
/// 12-bit window distances), so the readers can be fed small made-up layers. It keeps its own
/// copy of the adaptive tree, built and updated the way the format defines it.
/// </summary>
internal sealed class Type08TestEncoder
{
    const int SymbolCount = 314;
    const int NodeCount = SymbolCount + SymbolCount - 1;
    /// <summary>
    /// Slots 0..626 are tree nodes, with 626 the root. A firstChild value of 627 or more marks a
    /// leaf, and parent[627 + symbol] is the slot holding that symbol.
    /// </summary>
    const int LeafBase = NodeCount;
    const int Root = NodeCount - 1;

    readonly int[] frequency = new int[NodeCount];
    readonly int[] firstChild = new int[NodeCount];
    readonly int[] parent = new int[NodeCount + SymbolCount];
    readonly List<int> bits = new();

    public Type08TestEncoder()
    {
        for (int symbol = 0; symbol < SymbolCount; symbol++)
        {
            frequency[symbol] = 1;
            firstChild[symbol] = LeafBase + symbol;
            parent[LeafBase + symbol] = symbol;
        }
        // Internal slots 314..626 take the slots below them two at a time: 314 gets 0 and 1, 315
        // gets 2 and 3, and the root gets 624 and 625.
        int edge = 0;
        for (int node = SymbolCount; node < NodeCount; node++)
        {
            frequency[node] = frequency[edge] + frequency[edge + 1];
            firstChild[node] = edge;
            parent[edge] = node;
            parent[edge + 1] = node;
            edge += 2;
        }
        // The root's parent is 0, and reaching 0 is what ends the upward walk in Promote.
        parent[Root] = 0;
    }

    public Type08TestEncoder Literal(params byte[] values)
    {
        foreach (byte value in values) WriteSymbol(value);
        return this;
    }

    /// <summary>
    /// Copy of length 3..60 from distance bytes back (0 is the previous byte).
    /// </summary>
    public Type08TestEncoder Copy(int distance, int length)
    {
        // Lengths 3..60 become symbols 256..313, after the 256 literal byte values.
        WriteSymbol(253 + length);
        // The first eight bits pick the upper six distance bits and the width of the tail that
        // follows. The search looks for a first byte and tail whose combined low six bits equal
        // the distance's.
        for (int first = 0; first < 256; first++)
        {
            (int prefix, int width) = first switch
            {
                < 32 => (0, 3),
                < 80 => (1 + ((first - 32) >> 4), 4),
                < 144 => (4 + ((first - 80) >> 3), 5),
                < 192 => (12 + ((first - 144) >> 2), 6),
                < 240 => (24 + ((first - 192) >> 1), 7),
                _ => (48 + (first - 240), 8),
            };
            if (prefix != distance >> 6) continue;
            int extraBits = width - 2;
            for (int extra = 0; extra < 1 << extraBits; extra++)
            {
                // For distance 100 (upper 1, low 36), first is 41 with a 2-bit tail of 00, since
                // 41 << 2 = 164 and 164 & 63 = 36.
                if ((((first << extraBits) | extra) & 0x3F) != (distance & 0x3F)) continue;
                WriteBits(first, 8);
                WriteBits(extra, extraBits);
                return this;
            }
        }
        // Reached when no prefix equals distance >> 6, as for a distance above 4095 or below 0.
        throw new ArgumentOutOfRangeException(nameof(distance));
    }

    public byte[] ToArray()
    {
        // Bits are packed most significant first, and a final partial byte is padded with zero
        // bits.
        var result = new byte[(bits.Count + 7) / 8];
        for (int i = 0; i < bits.Count; i++)
            if (bits[i] != 0) result[i >> 3] |= (byte)(0x80 >> (i & 7));
        return result;
    }

    void WriteBits(int value, int count)
    {
        for (int i = count - 1; i >= 0; i--) bits.Add((value >> i) & 1);
    }

    void WriteSymbol(int symbol)
    {
        var path = new List<int>();
        // Each step records 0 or 1 by whether the slot is its parent's first or second child. The
        // walk runs from leaf to root, so the path is reversed before it is written.
        for (int slot = parent[LeafBase + symbol]; slot != Root; slot = parent[slot])
            path.Add(slot - firstChild[parent[slot]]);
        path.Reverse();
        bits.AddRange(path);
        Promote(symbol);
    }

    void Promote(int symbol)
    {
        // The tree is never rebuilt here, so a stream is refused once the root count reaches
        // 32768.
        if (frequency[Root] == short.MaxValue + 1) throw new InvalidOperationException("test streams stay short");
        int stage = parent[LeafBase + symbol];
        do
        {
            int next = frequency[stage] + 1;
            frequency[stage] = next;
            int leader = stage;
            while (leader + 1 < NodeCount && frequency[leader + 1] < next) leader++;
            if (leader != stage)
            {
                frequency[stage] = frequency[leader];
                frequency[leader] = next;
                int a = firstChild[stage], b = firstChild[leader];
                firstChild[stage] = b;
                firstChild[leader] = a;
                AssignParent(b, stage);
                AssignParent(a, leader);
                stage = leader;
            }
            stage = parent[stage];
        }
        while (stage != 0);
    }

    void AssignParent(int edge, int owner)
    {
        parent[edge] = owner;
        if (edge < NodeCount) parent[edge + 1] = owner;
    }
}
