namespace TesArenaRemake.Foundation
{
    using System.IO;

    public static partial class Type08Decompressor
    {
        private ref partial struct MsbBitReader
        {
            /// <summary>
            /// Next bit, most significant bit of each byte first. Reading past the last byte
            /// throws InvalidDataException, so a truncated stream cannot decode to filler bytes.
            /// </summary>
            public int ReadBit()
            {
                int byteIndex = bitCursor >> 3;
                if (byteIndex >= source.Length)
                {
                    throw new InvalidDataException("Type08 stream ended before the expected output length.");
                }

                int bit = (source[byteIndex] >> (7 - (bitCursor & 7))) & 1;
                bitCursor++;
                return bit;
            }
        }
    }
}
