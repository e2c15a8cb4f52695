using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace TesArenaRemake.Foundation.GameStart
{
// Duplicate copy left out of the build; the built copy is in ArenaDosPlayerRecordV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public sealed class ArenaDosPlayerRecordV01
    {
        public uint RandomSeed { get; init; }
        public byte RaceId { get; init; }
        public byte FullClassCode { get; init; }
        /// <summary>
        /// Only the low five bits give the class id, so 0x25 maps to class 5.
        /// </summary>
        public int ClassId { get { return FullClassCode & 31; } }
        public byte StoredLevel { get; init; }
        public bool Female { get; init; }
        public byte HomeCityId { get; init; }
        public string Name { get; init; } = "";
        public byte[] CurrentAttributesEncoded { get; init; } = Array.Empty<byte>();
        public byte[] BaseAttributesEncoded { get; init; } = Array.Empty<byte>();
        public ushort[] ActorValues { get; init; } = Array.Empty<ushort>();
        public ushort Health { get; init; }
        public ushort MaximumHealth { get; init; }
        public ushort FatigueStored { get; init; }
        public ushort Magicka { get; init; }
        public ushort MaximumMagicka { get; init; }
        public byte FaceIndex { get; init; }
        public IReadOnlyList<ArenaDosInventoryItemV01> Inventory { get; init; }
            = Array.Empty<ArenaDosInventoryItemV01>();
        public byte[] KnownSpellIds { get; init; } = Array.Empty<byte>();
        public ushort NpcGold { get; init; }
        public uint Experience { get; init; }
        public ushort StatusFlags { get; init; }
        public byte[] StatusCounters { get; init; } = Array.Empty<byte>();
        public byte EncumbranceModifier { get; init; }
        public ushort ActiveEffects { get; init; }
        public ushort ShieldValue { get; init; }
    }
#endif

// Duplicate copy left out of the build; the built copy is in ArenaDosPlayerRecordV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public sealed class ArenaDosPlayerDataV01
    {
        public uint Gold { get; init; }
        public ushort Blessing { get; init; }
        public ushort Flags2 { get; init; }
        public ushort GameOptions { get; init; }
        public uint GameTime { get; init; }
        public ushort[] DateTimeParts { get; init; } = Array.Empty<ushort>();
        public ushort MovementAngle { get; init; }
        public ushort Flags6 { get; init; }
        public byte JumpPhase { get; init; }
        public byte Flags7 { get; init; }
        public uint RandomDungeonSeed { get; init; }
        public ushort WildernessX { get; init; }
        public ushort WildernessY { get; init; }
        public ushort WildernessBlockX { get; init; }
        public ushort WildernessBlockY { get; init; }
        public ushort ReturnBlockX { get; init; }
        public ushort ReturnBlockY { get; init; }
        public ushort ReturnX { get; init; }
        public ushort ReturnY { get; init; }
        public ushort ReturnAngle { get; init; }
        public uint WildernessSeed { get; init; }
        public byte[] DynamicTriggers { get; init; } = Array.Empty<byte>();
        public byte[] Keyring { get; init; } = Array.Empty<byte>();
        public byte[] Buffs { get; init; } = Array.Empty<byte>();
        public byte[] CurrentCity { get; init; } = Array.Empty<byte>();
        public byte[] Weather { get; init; } = Array.Empty<byte>();
        public byte[] CityQuests { get; init; } = Array.Empty<byte>();
        public byte[] PalaceQuests { get; init; } = Array.Empty<byte>();
        public byte[] RumorBuffer { get; init; } = Array.Empty<byte>();
        public byte[] MainQuest { get; init; } = Array.Empty<byte>();
        public ushort[] PickedLocks { get; init; } = Array.Empty<ushort>();
        public ushort WorldX { get; init; }
        public ushort WorldY { get; init; }
        public byte[] Portrait { get; init; } = Array.Empty<byte>();
        public byte[] ArtifactQuest { get; init; } = Array.Empty<byte>();
        public byte LootRecordCount { get; init; }
        /// <summary>
        /// Bit 0x0800 of Flags2 marks the dungeon state and bit 0x4000 marks a pending return to
        /// the wilderness.
        /// </summary>
        public bool InDungeon { get { return (Flags2 & 0x0800) != 0; } }
        public bool ReturnToWilderness { get { return (Flags2 & 0x4000) != 0; } }
        public bool StartingDungeon { get { return (Flags7 & 1) != 0; } }
    }
#endif

// Duplicate copy left out of the build; the built copy is in ArenaDosPlayerRecordV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public sealed class ArenaDosSaveSlotV01
    {
        public int SlotNumber { get; init; }
        public string SourceDirectory { get; init; } = "";
        public ArenaDosPlayerRecordV01 Player { get; init; } = new ArenaDosPlayerRecordV01();
        public ArenaDosPlayerDataV01 PlayerData { get; init; } = new ArenaDosPlayerDataV01();
        public ushort PlayerX { get; init; }
        public ushort PlayerZ { get; init; }
        public ushort PlayerY { get; init; }
        public byte[] SaveGameBytes { get; init; } = Array.Empty<byte>();
        public byte[] StatesBytes { get; init; } = Array.Empty<byte>();
        public byte[] CustomSpellBytes { get; init; } = Array.Empty<byte>();
        public byte[] StandardSpellBytes { get; init; } = Array.Empty<byte>();
        public byte[] AutomapBytes { get; init; } = Array.Empty<byte>();
        public byte[] CityDataBytes { get; init; } = Array.Empty<byte>();
        public byte[] JournalBytes { get; init; } = Array.Empty<byte>();
        public IReadOnlyDictionary<string, byte[]> OptionalSidecars { get; init; }
            = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, string> SourceFileSha256 { get; init; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
#endif

// Duplicate copy left out of the build; the built copy is in ArenaDosPlayerRecordV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public static class ArenaDosSaveReaderV01
    {
        public const int EngineLength = 17983;
        public const int ScrambledPrefixLength = 3663;
        public const int SaveGameLength = 166631;
        public const int StatesLength = 28800;
        public const int CustomSpellsLength = 2720;
        public const int StandardSpellsLength = 10880;
        public const int AutomapLength = 131136;
        public const int CityDataLength = 11052;
        public const int InventoryRecordLength = 19;
        public const int InventoryCapacity = 40;
        private const int PlayerRecordLength = 1054;
        private const int PlayerDataLength = 2609;

        private static readonly IReadOnlyDictionary<string, int?> RequiredFiles =
            new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase)
            {
                ["SAVEENGN"] = EngineLength,
                ["SAVEGAME"] = SaveGameLength,
                ["STATES"] = StatesLength,
                ["SPELLS"] = CustomSpellsLength,
                ["SPELLSG"] = StandardSpellsLength,
                ["AUTOMAP"] = AutomapLength,
                ["CITYDATA"] = CityDataLength,
                ["LOG"] = null
            };

        /// <summary>
        /// A slot is listed when both its SAVEENGN and SAVEGAME files exist. Lengths and the other
        /// files are checked only by ReadSlot, so a listed slot can still fail to load.
        /// </summary>
        public static IReadOnlyList<int> DiscoverSlots(string selectedDirectory)
        {
            var directory = ResolveArenaDirectory(selectedDirectory);
            var slots = new List<int>();
            for (var slot = 0; slot <= 9; slot++)
            {
                var suffix = "." + slot.ToString("00", CultureInfo.InvariantCulture);
                string ignored;
                if (TryFindFile(directory, "SAVEENGN" + suffix, out ignored)
                    && TryFindFile(directory, "SAVEGAME" + suffix, out ignored))
                {
                    slots.Add(slot);
                }
            }
            return slots;
        }

        public static ArenaDosSaveSlotV01 ReadSlot(string selectedDirectory, int slot)
        {
            if (slot < 0 || slot > 9)
            {
                // Slots are limited to 0 to 9 because the suffix is two digits, ".00" to ".09".
                throw new ArgumentOutOfRangeException("slot");
            }
            var directory = ResolveArenaDirectory(selectedDirectory);
            var suffix = "." + slot.ToString("00", CultureInfo.InvariantCulture);
            var bytesByStem = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing required file throws at once, so a slot is read whole or not at all.
            foreach (var required in RequiredFiles)
            {
                var stem = required.Key;
                var expectedLength = required.Value;
                var name = stem + suffix;
                var path = RequireFile(directory, name);
                var bytes = File.ReadAllBytes(path);
                // A null length means any size is accepted; only LOG has this. Every other file
                // must match exactly or the slot is rejected before any parsing.
                if (expectedLength.HasValue && bytes.Length != expectedLength.Value)
                {
                    throw new InvalidDataException(
                        "DOS_SAVE_FILE_LENGTH_INVALID:" + name + ":" + bytes.Length +
                        ":" + expectedLength.Value);
                }
                bytesByStem.Add(stem, bytes);
                hashes.Add(name, Sha256(bytes));
            }
            // Unscrambling works on a copy so that the bytes behind the SAVEENGN hash are left
            // untouched.
            var engine = bytesByStem["SAVEENGN"].ToArray();
            TransformEnginePrefixInPlace(engine);
            // The first 1054 bytes are the player record and the next 2609 are player data, 3663
            // in all. This is exactly the scrambled prefix, so both parse only unscrambled bytes.
            var player = ParsePlayer(engine.AsSpan(0, PlayerRecordLength));
            var playerData = ParsePlayerData(
                engine.AsSpan(PlayerRecordLength, PlayerDataLength));
            var optional = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Sidecars are files with this slot's suffix that are not required files and whose
            // names start with WILD, IN or RE. They are loaded unchecked and hashed under their
            // full name.
            foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(path);
                // Required files are excluded here so they are not hashed twice, which would make
                // hashes.Add throw on a duplicate key.
                if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                    || RequiredFiles.Keys.Any(stem => name.Equals(
                        stem + suffix, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                if (name.StartsWith("WILD", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("IN", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("RE", StringComparison.OrdinalIgnoreCase))
                {
                    var bytes = File.ReadAllBytes(path);
                    optional.Add(name, bytes);
                    hashes.Add(name, Sha256(bytes));
                }
            }
            return new ArenaDosSaveSlotV01
            {
                SlotNumber = slot,
                SourceDirectory = directory,
                Player = player,
                PlayerData = playerData,
                SaveGameBytes = bytesByStem["SAVEGAME"],
                StatesBytes = bytesByStem["STATES"],
                CustomSpellBytes = bytesByStem["SPELLS"],
                StandardSpellBytes = bytesByStem["SPELLSG"],
                AutomapBytes = bytesByStem["AUTOMAP"],
                CityDataBytes = bytesByStem["CITYDATA"],
                JournalBytes = bytesByStem["LOG"],
                OptionalSidecars = optional,
                SourceFileSha256 = hashes,
                PlayerX = U16(bytesByStem["SAVEGAME"], 67016),
                PlayerZ = U16(bytesByStem["SAVEGAME"], 67018),
                PlayerY = U16(bytesByStem["SAVEGAME"], 67020)
            };
        }

        /// <summary>
        /// This accepts the folder itself if it holds any SAVEENGN.00 to .09. Otherwise it accepts
        /// a direct child named ARENA, case-insensitively, that does; anything else throws.
        /// </summary>
        public static string ResolveArenaDirectory(string selectedDirectory)
        {
            if (string.IsNullOrWhiteSpace(selectedDirectory))
            {
                throw new ArgumentException(
                    "DOS save source directory is required.", "selectedDirectory");
            }
            var selected = Path.GetFullPath(selectedDirectory);
            if (!Directory.Exists(selected))
            {
                throw new DirectoryNotFoundException(selected);
            }
            if (ContainsEngineSlot(selected))
            {
                return selected;
            }
            foreach (var child in Directory.EnumerateDirectories(
                selected, "*", SearchOption.TopDirectoryOnly))
            {
                if (string.Equals(
                    Path.GetFileName(child), "ARENA", StringComparison.OrdinalIgnoreCase)
                    && ContainsEngineSlot(child))
                {
                    return child;
                }
            }
            throw new InvalidDataException("DOS_SAVE_DIRECTORY_HAS_NO_COMPLETE_SLOT");
        }

        /// <summary>
        /// Applying this twice restores the input, since XOR with a key fixed by position is its
        /// own inverse. The caller works on a copy so the hashed file bytes stay as read.
        /// </summary>
        public static void TransformEnginePrefixInPlace(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            if (bytes.Length < ScrambledPrefixLength)
            {
                throw new InvalidDataException("DOS_SAVE_ENGINE_PREFIX_TRUNCATED");
            }
            // Each byte i of the prefix is XORed with the low byte of (3663 - i) rotated right by
            // its own low four bits. Example: i = 0 gives 3663 = 0x0E4F, shift 15, rotation
            // 0x1C9E, mask 0x9E.
            for (var index = 0; index < ScrambledPrefixLength; index++)
            {
                var value = unchecked((ushort)(ScrambledPrefixLength - index));
                var shift = value & 15;
                // A zero shift skips the rotate, because value << 16 on a ushort promoted to int
                // would keep the high bits before the mask; both paths agree anyway since the mask
                // drops them.
                var rotation = shift == 0
                    ? value
                    : unchecked((ushort)((value >> shift) | ((value << (16 - shift)) & 0xFFFF)));
                bytes[index] = unchecked((byte)(bytes[index] ^ (rotation & 0xFF)));
            }
        }

        private static ArenaDosPlayerRecordV01 ParsePlayer(ReadOnlySpan<byte> value)
        {
            if (value.Length != PlayerRecordLength)
            {
                throw new InvalidDataException("DOS_SAVE_PLAYER_LENGTH_INVALID");
            }
            // Byte 870 counts the known spell ids that follow from 871. The cap of 160 keeps 871 +
            // 160 = 1031 inside the record and short of NpcGold at 1031.
            var spellCount = value[870];
            if (spellCount > 160)
            {
                throw new InvalidDataException("DOS_SAVE_SPELL_COUNT_INVALID");
            }
            var inventory = new List<ArenaDosInventoryItemV01>();
            for (var slot = 0; slot < InventoryCapacity; slot++)
            {
                // Forty 19-byte records start at 110 and end at 110 + 760 = 870, just before the
                // spell count. An all-zero record is an empty slot and is skipped, but the slot
                // index of each kept item is preserved.
                var record = value.Slice(110 + (slot * InventoryRecordLength), InventoryRecordLength);
                if (IsZero(record))
                {
                    continue;
                }
                inventory.Add(new ArenaDosInventoryItemV01(
                    slot, record[0], U16(record, 1), record[3], record[4], record[5],
                    U16(record, 6), U16(record, 8), U32(record, 10), record[14],
                    record[15], record[16], record[17], record[18], record.ToArray()));
            }
            // Sixteen words from 57 end at 88, just before Health at 89.
            var actorValues = new ushort[16];
            for (var index = 0; index < actorValues.Length; index++)
            {
                actorValues[index] = U16(value, 57 + (index * 2));
            }
            return new ArenaDosPlayerRecordV01
            {
                RandomSeed = U32(value, 0),
                RaceId = value[4],
                FullClassCode = value[5],
                StoredLevel = value[6],
                Female = value[7] != 0,
                HomeCityId = value[8],
                Name = DecodeDosText(value.Slice(9, 32)),
                CurrentAttributesEncoded = value.Slice(41, 8).ToArray(),
                BaseAttributesEncoded = value.Slice(49, 8).ToArray(),
                ActorValues = actorValues,
                Health = U16(value, 89),
                MaximumHealth = U16(value, 91),
                FatigueStored = U16(value, 93),
                Magicka = U16(value, 102),
                MaximumMagicka = U16(value, 104),
                FaceIndex = value[107],
                Inventory = inventory,
                KnownSpellIds = value.Slice(871, spellCount).ToArray(),
                NpcGold = U16(value, 1031),
                Experience = U32(value, 1033),
                StatusFlags = U16(value, 1037),
                StatusCounters = value.Slice(1039, 10).ToArray(),
                EncumbranceModifier = value[1049],
                ActiveEffects = U16(value, 1050),
                ShieldValue = U16(value, 1052)
            };
        }

        private static ArenaDosPlayerDataV01 ParsePlayerData(ReadOnlySpan<byte> value)
        {
            if (value.Length != PlayerDataLength)
            {
                throw new InvalidDataException("DOS_SAVE_PLAYER_DATA_LENGTH_INVALID");
            }
            // Five words from offset 14 make up the date and time parts, 14 to 23.
            var timeParts = new ushort[5];
            for (var index = 0; index < timeParts.Length; index++)
            {
                timeParts[index] = U16(value, 14 + (index * 2));
            }
            // Thirty-two words from 2502 take the picked-lock list up to 2565.
            var picked = new ushort[32];
            for (var index = 0; index < picked.Length; index++)
            {
                picked[index] = U16(value, 2502 + (index * 2));
            }
            return new ArenaDosPlayerDataV01
            {
                Gold = U32(value, 0),
                Blessing = U16(value, 4),
                Flags2 = U16(value, 6),
                GameOptions = U16(value, 8),
                GameTime = U32(value, 10),
                DateTimeParts = timeParts,
                MovementAngle = U16(value, 28),
                Flags6 = U16(value, 30),
                JumpPhase = value[33],
                Flags7 = value[34],
                RandomDungeonSeed = U32(value, 58),
                WildernessX = U16(value, 62),
                WildernessY = U16(value, 64),
                WildernessBlockX = U16(value, 70),
                WildernessBlockY = U16(value, 72),
                ReturnBlockX = U16(value, 74),
                ReturnBlockY = U16(value, 76),
                ReturnX = U16(value, 78),
                ReturnY = U16(value, 80),
                ReturnAngle = U16(value, 82),
                WildernessSeed = U32(value, 84),
                DynamicTriggers = value.Slice(96, 48).ToArray(),
                Keyring = value.Slice(144, 14).ToArray(),
                Buffs = value.Slice(158, 960).ToArray(),
                CurrentCity = value.Slice(1120, 56).ToArray(),
                Weather = value.Slice(1176, 36).ToArray(),
                CityQuests = value.Slice(2056, 164).ToArray(),
                PalaceQuests = value.Slice(2220, 208).ToArray(),
                RumorBuffer = value.Slice(2428, 52).ToArray(),
                MainQuest = value.Slice(2484, 10).ToArray(),
                PickedLocks = picked,
                WorldX = U16(value, 2572),
                WorldY = U16(value, 2574),
                Portrait = value.Slice(2578, 9).ToArray(),
                ArtifactQuest = value.Slice(2587, InventoryRecordLength).ToArray(),
                LootRecordCount = value[2608]
            };
        }

        private static bool ContainsEngineSlot(string directory)
        {
            return Enumerable.Range(0, 10).Any(slot =>
            {
                string ignored;
                return TryFindFile(
                    directory, "SAVEENGN." + slot.ToString("00", CultureInfo.InvariantCulture),
                    out ignored);
            });
        }

        private static string RequireFile(string directory, string name)
        {
            string path;
            if (!TryFindFile(directory, name, out path))
            {
                throw new InvalidDataException("DOS_SAVE_REQUIRED_FILE_MISSING:" + name);
            }
            return path;
        }

        /// <summary>
        /// File names are matched case-insensitively by listing the folder, since DOS files may be
        /// stored in any case on a case-sensitive file system. An empty path means not found.
        /// </summary>
        private static bool TryFindFile(string directory, string name, out string path)
        {
            path = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(candidate => Path.GetFileName(candidate)
                    .Equals(name, StringComparison.OrdinalIgnoreCase)) ?? "";
            return path.Length != 0;
        }

        /// <summary>
        /// The text stops at the first zero byte, or at the span's end if there is none. Bytes
        /// outside printable ASCII 32 to 126 become '?', and the outer spaces are trimmed.
        /// </summary>
        private static string DecodeDosText(ReadOnlySpan<byte> value)
        {
            var end = value.IndexOf((byte)0);
            if (end < 0)
            {
                end = value.Length;
            }
            var characters = new char[end];
            for (var index = 0; index < end; index++)
            {
                characters[index] = value[index] < 32 || value[index] > 126
                    ? '?' : (char)value[index];
            }
            return new string(characters).Trim();
        }

        private static bool IsZero(ReadOnlySpan<byte> value)
        {
            foreach (var item in value)
            {
                if (item != 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static ushort U16(ReadOnlySpan<byte> value, int offset)
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(value.Slice(offset, 2));
        }

        private static uint U32(ReadOnlySpan<byte> value, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(offset, 4));
        }

        private static string Sha256(byte[] value)
        {
            using (var hash = SHA256.Create())
            {
                // The hash is stored as 64 lowercase hex characters with no separators.
                return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", "")
                    .ToLowerInvariant();
            }
        }
    }
#endif
}
