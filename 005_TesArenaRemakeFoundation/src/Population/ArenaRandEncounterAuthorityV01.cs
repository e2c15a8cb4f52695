/*
 * Reads a fixed 1445-byte encounter data file into a package of level selectors and encounter
 * rows, and refuses any input whose length or SHA-256 digests differ from the pinned constants.
 * Parse checks the length, then the digest of the whole file, then separate digests of the
 * selector region and the row region, and only then slices either one into structures.
 * ValidateLevelSelectorMatrix then checks the built matrix again, and any other caller can use it
 * to check a matrix against a declared digest. Every digest is made by Sha256 as a lowercase hex
 * string.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;

namespace TesArenaRemake.Foundation.Population
{
    public static class ArenaRandEncounterAuthorityV01
    {
        public const string SchemaId = "ARENA_RAND_DAT_AUTHORITY_V01";
        public const string ExpectedSourceSha256 = "549e9e605ef094d8461cd0afdcb3985bfd363a128229e6f0e074afdf4d2006d1";
        public const string ExpectedLevelSelectorSha256 = "8e781b25d0243293c87fedc8ef601f0dae30b9ac36faa7c70e5c3ce18ba22aeb";
        public const string ExpectedEncounterRowsSha256 = "5b067e4dae537eee25dac435c2ece5ab13b48b6d1ad33a047b8398ac2738a03a";
        public const int TableCount = 14;
        public const int RowsPerTable = 85;
        public const int EncounterRowCount = 85;
        public const int EncounterRowWidth = 3;
        /// <summary>
        /// TableBytes is TableCount times RowsPerTable (14 × 85 = 1190), one byte per selector;
        /// adding 85 rows of 3 bytes (255) gives ExpectedLength 1445.
        /// </summary>
        public const int TableBytes = 1190;
        public const int ExpectedLength = 1445;

        public static ArenaRandEncounterAuthorityPackageV01 Parse(ReadOnlySpan<byte> source)
        {
            if (source.Length != ExpectedLength) {
                throw new InvalidOperationException("RAND_DAT_LENGTH_INVALID");
            }
            var sourceSha256 = Sha256(source);
            if (!string.Equals(sourceSha256, ExpectedSourceSha256, StringComparison.Ordinal)) {
                throw new InvalidOperationException("RAND_DAT_HASH_MISMATCH");
            }

            // The first 1190 bytes hold the selectors and the remaining 255 bytes hold the
            // encounter rows.
            var levelBytes = source[..TableBytes];
            var encounterBytes = source[TableBytes..];
            var levelSha256 = Sha256(levelBytes);
            var encounterSha256 = Sha256(encounterBytes);
            if (!string.Equals(levelSha256, ExpectedLevelSelectorSha256, StringComparison.Ordinal)
                || !string.Equals(encounterSha256, ExpectedEncounterRowsSha256, StringComparison.Ordinal)) {
                throw new InvalidOperationException("RAND_DAT_REGION_HASH_MISMATCH");
            }

            var selectors = new int[TableCount][];
            for (var table = 0; table < TableCount; table++) {
                selectors[table] = new int[RowsPerTable];
                for (var row = 0; row < RowsPerTable; row++) {
                    // The layout is row-major, so table 2, row 3 reads byte 2 × 85 + 3 = 173.
                    selectors[table][row] = levelBytes[table * RowsPerTable + row];
                }
            }
            ValidateLevelSelectorMatrix(selectors, ExpectedLevelSelectorSha256);

            var rows = new ArenaRandEncounterRowV01[EncounterRowCount];
            for (var row = 0; row < EncounterRowCount; row++) {
                // Each row takes three consecutive bytes, so row 4 reads region bytes 12 to 14,
                // which are source offsets 1202 to 1204.
                rows[row] = new ArenaRandEncounterRowV01(row, encounterBytes[row * 3], encounterBytes[row * 3 + 1], encounterBytes[row * 3 + 2]);
            }
            // The region digests stored here are the pinned constants, which equal the computed
            // ones once the check above has passed.
            return new ArenaRandEncounterAuthorityPackageV01 {
                SourceSha256 = sourceSha256,
                LevelSelectorSha256 = ExpectedLevelSelectorSha256,
                EncounterRowsSha256 = ExpectedEncounterRowsSha256,
                EncounterTableLevelSelectors = selectors,
                EncounterRows = rows
            };
        }

        public static void ValidateLevelSelectorMatrix(int[][] selectors, string declaredSha256)
        {
            if (selectors.Length != TableCount || selectors.Any(value => value.Length != RowsPerTable)) {
                throw new InvalidOperationException("RAND_DAT_LEVEL_SELECTOR_SHAPE_INVALID");
            }
            // The range 0 to 24 is checked before hashing, so the checked byte cast below cannot
            // overflow.
            if (selectors.SelectMany(value => value).Any(value => value < 0 || value > 24)) {
                throw new InvalidOperationException("RAND_DAT_LEVEL_SELECTOR_OUT_OF_RANGE");
            }
            // Flattening in table-then-row order rebuilds the byte layout of the selector region,
            // so an unchanged matrix hashes to the same digest as those source bytes.
            var actual = Sha256(selectors.SelectMany(value => value).Select(value => checked((byte)value)).ToArray());
            // The matrix must match both the pinned digest and the caller's declared one; Parse
            // passes the pinned value as the declared one.
            if (!string.Equals(actual, ExpectedLevelSelectorSha256, StringComparison.Ordinal)
                || !string.Equals(actual, declaredSha256, StringComparison.Ordinal)) {
                throw new InvalidOperationException("RAND_DAT_LEVEL_SELECTOR_HASH_MISMATCH");
            }
        }

        private static string Sha256(ReadOnlySpan<byte> bytes)
        {
            using var hash = SHA256.Create();
            // The result is lowercase hex without dashes, 64 characters long, the same form as the
            // pinned constants, so the ordinal comparisons work.
            return BitConverter.ToString(hash.ComputeHash(bytes.ToArray())).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
