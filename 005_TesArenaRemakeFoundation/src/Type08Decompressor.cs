/*
 * Decompresses a stream that mixes adaptive-Huffman-coded symbols with back-references into a
 * 4096-byte sliding window. Decode pulls each symbol from AdaptiveSymbolTree, which both decodes
 * it from the bits and raises its count. The code shape therefore changes after every symbol, and
 * the decoder's updates must match the encoder's exactly. Symbols below 256 are literal bytes and
 * higher ones are match lengths, each followed by a distance that ReadDistance reads. One
 * MsbBitReader is passed by reference throughout, so the bit position carries across tree and
 * distance reads.
 */
namespace TesArenaRemake.Foundation
{
    using System;
    using System.IO;

    public static partial class Type08Decompressor
    {
        private const int WindowSize = 4_096;
        private const int WindowMask = WindowSize - 1;
        /// <summary>
        /// 256 literal byte values plus 58 match lengths, 3 to 60, each given by the symbol minus
        /// 253.
        /// </summary>
        private const int SymbolCount = 314;

        public static byte[] Decode(ReadOnlySpan<byte> source, int outputLength)
        {
            if (outputLength < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(outputLength));
            }

            byte[] output = new byte[outputLength];
            byte[] window = new byte[WindowSize];
            // The window starts filled with spaces, so references reaching before the first output
            // byte copy 0x20.
            Array.Fill(window, (byte)0x20);
            MsbBitReader bits = new(source);
            AdaptiveSymbolTree symbols = new();
            // written counts output bytes. writeIndex counts window writes and is only masked on
            // use, so it can keep growing past the window size.
            int written = 0;
            int writeIndex = 0;

            while (written < output.Length)
            {
                int symbol = symbols.ReadAndUpdate(ref bits);
                if (symbol < 256)
                {
                    byte value = (byte)symbol;
                    output[written++] = value;
                    window[writeIndex++ & WindowMask] = value;
                    continue;
                }

                // Symbol 256 means a length of 3 and symbol 313 a length of 60.
                int length = symbol - 253;
                // Checked before any copy, so a match that would overrun outputLength throws
                // instead of writing part of itself.
                if (written > output.Length - length)
                {
                    throw new InvalidDataException("Type08 decode would exceed expected output length.");
                }

                int distance = ReadDistance(ref bits);
                // Distance 0 points at the byte written just before. Early on the index can go
                // negative, and masking wraps it, so -1 & 4095 reads slot 4095.
                int sourceIndex = writeIndex - distance - 1;
                // Copies one byte at a time through the window, so a match may overlap the bytes
                // it produces; distance 0 with length 5 repeats the last byte five times.
                for (int i = 0; i < length; i++)
                {
                    byte value = window[sourceIndex++ & WindowMask];
                    output[written++] = value;
                    window[writeIndex++ & WindowMask] = value;
                }
            }

            return output;
        }

        /// <summary>
        /// The first byte's range fixes the distance's high six bits and how many extra bits
        /// follow, while the low six bits come from the code tail. First byte 100 falls below 144,
        /// giving prefix 6 and width 5. Three extra bits 101 then make code 805, whose low six bits
        /// are 37, so the distance is 6*64+37 = 421. The prefix tops out at 63, keeping distances
        /// within 0 to 4095.
        /// </summary>
        private static int ReadDistance(ref MsbBitReader bits)
        {
            int first = bits.ReadBits(8);
            int prefix;
            int width;

            if (first < 32) { prefix = 0; width = 3; }
            else if (first < 80) { prefix = 1 + ((first - 32) >> 4); width = 4; }
            else if (first < 144) { prefix = 4 + ((first - 80) >> 3); width = 5; }
            else if (first < 192) { prefix = 12 + ((first - 144) >> 2); width = 6; }
            else if (first < 240) { prefix = 24 + ((first - 192) >> 1); width = 7; }
            else { prefix = 48 + (first - 240); width = 8; }

            int code = first;
            int remaining = width - 2;
            if (remaining > 0)
            {
                code = (code << remaining) | bits.ReadBits(remaining);
            }

            return (prefix << 6) | (code & 0x3F);
        }

        /// <summary>
        /// Positions 0 to 626 hold nodes sorted by ascending count, with the root last. firstChild
        /// holds either the position of a node's left child, with the right child next to it, or
        /// NodeCount plus a symbol for a leaf. parent maps both node positions and LeafBase+symbol
        /// back to the owning position.
        /// </summary>
        private sealed class AdaptiveSymbolTree
        {
            private const int NodeCount = SymbolCount + SymbolCount - 1;
            private const int LeafBase = NodeCount;
            private const int Root = NodeCount - 1;

            private readonly int[] frequency = new int[NodeCount];
            private readonly int[] firstChild = new int[NodeCount];
            private readonly int[] parent = new int[NodeCount + SymbolCount];

            /// <summary>
            /// Starts every symbol at count 1 in positions 0 to 313 and builds each internal node
            /// from two consecutive positions, with their summed count, so the order is already
            /// sorted.
            /// </summary>
            public AdaptiveSymbolTree()
            {
                for (int symbol = 0; symbol < SymbolCount; symbol++)
                {
                    frequency[symbol] = 1;
                    firstChild[symbol] = LeafBase + symbol;
                    parent[LeafBase + symbol] = symbol;
                }

                int edge = 0;
                for (int node = SymbolCount; node < NodeCount; node++)
                {
                    frequency[node] = frequency[edge] + frequency[edge + 1];
                    firstChild[node] = edge;
                    parent[edge] = node;
                    parent[edge + 1] = node;
                    edge += 2;
                }

                // The root's parent is set to 0, and that value ends the climb in Promote after
                // the root is updated.
                parent[Root] = 0;
            }

            /// <summary>
            /// Descends from the root, with each bit choosing the left (0) or right (1) child,
            /// until it reaches a leaf code, then raises that symbol's counts.
            /// </summary>
            public int ReadAndUpdate(ref MsbBitReader bits)
            {
                int current = firstChild[Root];
                while (current < NodeCount)
                {
                    current += bits.ReadBit();
                    current = firstChild[current];
                }

                int symbol = current - NodeCount;
                Promote(symbol);
                return symbol;
            }

            private void Promote(int symbol)
            {
                // When the root count reaches 32768, all counts are halved first, keeping them
                // within 16 bits.
                if (frequency[Root] == short.MaxValue + 1)
                {
                    Rebuild();
                }

                // Climbs from the leaf's position to the root, raising each count by one. A node
                // whose new count exceeds nodes to its right swaps with the last of them, so
                // counts stay sorted. For counts 1,1,1,2 with position 0 raised to 2, the scan
                // stops at position 2, the nodes swap, and the list becomes 1,1,2,2.
                int stage = parent[LeafBase + symbol];
                do
                {
                    int nextFrequency = frequency[stage] + 1;
                    frequency[stage] = nextFrequency;

                    int leader = stage;
                    while (leader + 1 < NodeCount
                        && frequency[leader + 1] < nextFrequency)
                    {
                        leader++;
                    }

                    if (leader != stage)
                    {
                        frequency[stage] = frequency[leader];
                        frequency[leader] = nextFrequency;
                        ExchangeBranches(stage, leader);
                        stage = leader;
                    }

                    stage = parent[stage];
                }
                while (stage != 0);
            }

            /// <summary>
            /// Moves leaves to the front in their current order with counts halved and rounded up,
            /// so 5 becomes 3 and 1 stays 1. It then rebuilds internal nodes by pairing positions
            /// in order and inserting each sum at its sorted place, and finally recomputes every
            /// parent link.
            /// </summary>
            private void Rebuild()
            {
                int writeIndex = 0;
                for (int node = 0; node < NodeCount; node++)
                {
                    if (firstChild[node] >= NodeCount)
                    {
                        frequency[writeIndex] = (frequency[node] + 1) >> 1;
                        firstChild[writeIndex] = firstChild[node];
                        writeIndex++;
                    }
                }

                int edge = 0;
                for (int node = SymbolCount; node < NodeCount; node++)
                {
                    int combined = frequency[edge] + frequency[edge + 1];
                    int insert = node;
                    // The strict comparison places a sum after existing nodes of equal count.
                    while (insert > 0 && combined < frequency[insert - 1])
                    {
                        insert--;
                    }

                    int shifted = node - insert;
                    if (shifted > 0)
                    {
                        Array.Copy(frequency, insert, frequency, insert + 1, shifted);
                        Array.Copy(firstChild, insert, firstChild, insert + 1, shifted);
                    }

                    frequency[insert] = combined;
                    firstChild[insert] = edge;
                    edge += 2;
                }

                for (int node = 0; node < NodeCount; node++)
                {
                    AssignParent(firstChild[node], node);
                }
            }

            /// <summary>
            /// Swaps the subtrees under two positions; the positions keep their own parents, and
            /// only the children are relinked.
            /// </summary>
            private void ExchangeBranches(int first, int second)
            {
                int firstEdge = firstChild[first];
                int secondEdge = firstChild[second];
                firstChild[first] = secondEdge;
                firstChild[second] = firstEdge;
                AssignParent(secondEdge, first);
                AssignParent(firstEdge, second);
            }

            /// <summary>
            /// A leaf code names a single slot, while an internal child position names a pair, so
            /// both the left child and its right neighbour get the owner.
            /// </summary>
            private void AssignParent(int edge, int owner)
            {
                parent[edge] = owner;
                if (edge < NodeCount)
                {
                    parent[edge + 1] = owner;
                }
            }
        }

        private ref partial struct MsbBitReader
        {
            private readonly ReadOnlySpan<byte> source;
            private int bitCursor;

            public MsbBitReader(ReadOnlySpan<byte> source)
            {
                this.source = source;
                this.bitCursor = 0;
            }

            /// <summary>
            /// Shifts each bit in from the right, so the first bit read ends up most significant; a
            /// count of 0 returns 0.
            /// </summary>
            public int ReadBits(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++)
                {
                    value = (value << 1) | ReadBit();
                }

                return value;
            }
        }
    }
}
