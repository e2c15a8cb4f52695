/*
 * Reads one numbered save slot of the DOS game from a directory into immutable records.
 * ArenaDosSaveReaderV01 finds the directory and the slot's files, checks each required file's
 * length and hashes it. It then descrambles the first 3663 bytes of the engine file, and
 * ParsePlayer and ParsePlayerData cut that prefix into fixed-offset fields of
 * ArenaDosPlayerRecordV01 and ArenaDosPlayerDataV01. ArenaDosCurrentWorldV01 wraps the tail of the
 * SAVEGAME snapshot as metadata plus three 128-by-128 word layers. ArenaDosSaveSlotV01 bundles the
 * parsed records, the file bytes, matching sidecar files and SHA-256 digests; every multi-byte
 * value is read little-endian.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Fields cut by ParsePlayer from the first 1054 bytes of the descrambled engine file; the
    /// encoded byte arrays are kept as stored, without interpretation.
    /// </summary>
    public sealed class ArenaDosPlayerRecordV01
    {
        public string Name { get; init; } = "";
        public uint RandomSeed { get; init; }
        public byte RaceId { get; init; }
        public byte FullClassCode { get; init; }
        /// <summary>
        /// Low five bits of the class byte, so 0x23 gives 3; the upper three bits survive only in
        /// FullClassCode.
        /// </summary>
        public int ClassId { get { return this.FullClassCode & 0x1F; } }
        public byte StoredLevel { get; init; }
        public bool Female { get; init; }
        public byte HomeCityId { get; init; }
        public byte[] CurrentAttributesEncoded { get; init; } = Array.Empty<byte>();
        public byte[] BaseAttributesEncoded { get; init; } = Array.Empty<byte>();
        /// <summary>
        /// Sixteen words read from offsets 57 to 88, directly before Health at 89.
        /// </summary>
        public ushort[] ActorValues { get; init; } = Array.Empty<ushort>();
        public ushort Health { get; init; }
        public ushort MaximumHealth { get; init; }
        public ushort FatigueStored { get; init; }
        public ushort Magicka { get; init; }
        public ushort MaximumMagicka { get; init; }
        public byte FaceIndex { get; init; }
        /// <summary>
        /// Holds only non-empty slots, in slot order; each item keeps its slot index, so gaps
        /// between slots are not lost.
        /// </summary>
        public IReadOnlyList<ArenaDosInventoryItemV01> Inventory { get; init; } = Array.Empty<ArenaDosInventoryItemV01>();
        /// <summary>
        /// Holds exactly as many ids as the count byte at offset 870 says, never more than 160.
        /// </summary>
        public byte[] KnownSpellIds { get; init; } = Array.Empty<byte>();
        public ushort NpcGold { get; init; }
        public uint Experience { get; init; }
        public ushort StatusFlags { get; init; }
        public byte[] StatusCounters { get; init; } = Array.Empty<byte>();
        public byte EncumbranceModifier { get; init; }
        public ushort ActiveEffects { get; init; }
        public ushort ShieldValue { get; init; }
    }

    /// <summary>
    /// Fields cut by ParsePlayerData from the 2609 bytes that follow the player record in the
    /// descrambled engine file; each array is a copy of a fixed-length range.
    /// </summary>
    public sealed class ArenaDosPlayerDataV01
    {
        public uint Gold { get; init; }
        public ushort Blessing { get; init; }
        public ushort Flags2 { get; init; } // Bits 11 and 14.
        public ushort GameOptions { get; init; }
        public uint GameTime { get; init; }
        /// <summary>
        /// Five words from offsets 14 to 23.
        /// </summary>
        public ushort[] DateTimeParts { get; init; } = Array.Empty<ushort>();
        public ushort MovementAngle { get; init; }
        public ushort Flags6 { get; init; }
        public byte JumpPhase { get; init; }
        public byte Flags7 { get; init; } // Bit 0 starting dungeon.
        public byte WorldMode { get; init; }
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
        /// <summary>
        /// Thirty-two words from offsets 2502 to 2565.
        /// </summary>
        public ushort[] PickedLocks { get; init; } = Array.Empty<ushort>();
        public ushort OriginalGeneratedQuestRefreshPhase { get; init; }
        public ushort WorldX { get; init; }
        /// <summary>
        /// Returns WorldX; there is no separately stored value.
        /// </summary>
        public ushort ExteriorReturnX { get { return this.WorldX; } }
        public ushort WorldY { get; init; }
        public ushort ExteriorReturnY { get { return this.WorldY; } }
        public ushort ExteriorContactMapWordOffset { get; init; }
        public byte[] Portrait { get; init; } = Array.Empty<byte>();
        public byte[] ArtifactQuest { get; init; } = Array.Empty<byte>();
        public byte LootRecordCount { get; init; }
        /// <summary>
        /// Tests the mask against Flags2, so Flags2 0x4800 makes both InDungeon and
        /// ReturnToWilderness true.
        /// </summary>
        public bool InDungeon { get { return (this.Flags2 & 0x0800) != 0; } }
        public bool ReturnToWilderness { get { return (this.Flags2 & 0x4000) != 0; } }
        public bool StartingDungeon { get { return ((this.Flags7 & 0x01) != 0); } }
    }

    /// <summary>
    /// Built by ReadSlot. The file arrays are the buffers as read from disk, while
    /// DecodedEngineBytes is a descrambled copy; PlayerX, PlayerZ, PlayerY, DungeonLevelIndex,
    /// LoadedMapName and PlayerFacingHeading are read straight from the SAVEGAME bytes.
    /// </summary>
    public sealed class ArenaDosSaveSlotV01
    {
        public int SlotNumber { get; init; }
        public string SourceDirectory { get; init; } = "";
        public ArenaDosPlayerRecordV01 Player { get; init; } = new ArenaDosPlayerRecordV01();
        public ArenaDosPlayerDataV01 PlayerData { get; init; } = new ArenaDosPlayerDataV01();
        public byte[] DecodedEngineBytes { get; init; } = Array.Empty<byte>();
        public byte[] SaveGameBytes { get; init; } = Array.Empty<byte>();
        public byte[] StatesBytes { get; init; } = Array.Empty<byte>();
        public byte[] CustomSpellBytes { get; init; } = Array.Empty<byte>();
        public byte[] StandardSpellBytes { get; init; } = Array.Empty<byte>();
        public byte[] AutomapBytes { get; init; } = Array.Empty<byte>();
        public byte[] CityDataBytes { get; init; } = Array.Empty<byte>();
        public byte[] JournalBytes { get; init; } = Array.Empty<byte>();
        /// <summary>
        /// Keyed by full file name including the slot suffix, matched case-insensitively.
        /// </summary>
        public IReadOnlyDictionary<string, byte[]> OptionalSidecars { get; init; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lowercase hex digests keyed by actual file name, covering each required file as read,
        /// before any descrambling, and each sidecar.
        /// </summary>
        public IReadOnlyDictionary<string, string> SourceFileSha256 { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public ushort PlayerX { get; init; }
        public ushort PlayerZ { get; init; }
        public ushort PlayerY { get; init; }
        public byte DungeonLevelIndex { get; init; }
        public string LoadedMapName { get; init; } = "";
        public ushort PlayerFacingHeading { get; init; }
        public ArenaDosCurrentWorldV01 CurrentWorld { get; init; }
    }

    /// <summary>
    /// View over the last 101863 bytes of SAVEGAME: 3559 metadata bytes, then three layers of 128
    /// by 128 words. 64768 plus 101863 is 166631, the full snapshot length, so the slice runs
    /// exactly to the end.
    /// </summary>
    public sealed class ArenaDosCurrentWorldV01
    {
        public const int SaveOffset = 64768;
        public const int MetadataBytes = 3559;
        public const int LayerBytes = 32768;
        private readonly byte[] bytes;

        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Payload byte 2 is SAVEGAME byte 64770, the same byte ReadSlot stores as
        /// DungeonLevelIndex.
        /// </summary>
        public int LevelIndex { get { return this.bytes[2]; } }
        public string MifName { get; }

        private ArenaDosCurrentWorldV01(byte[] payload)
        {
            // Checking the length first keeps the fixed offsets below and in Word inside the
            // buffer.
            if (payload.Length != MetadataBytes + 3 * LayerBytes) throw new InvalidDataException("DOS_CURRENT_WORLD_LENGTH_INVALID");
            this.Width = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2127));
            this.Height = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(2129));
            // The upper bound of 128 matches the fixed row stride in Word, so a row can never
            // spill into the next one.
            if (this.Width < 1 || this.Width > 128 || this.Height < 1 || this.Height > 128) throw new InvalidDataException("DOS_CURRENT_WORLD_DIMENSIONS_INVALID");
            // These are the same 13 bytes ReadSlot decodes as LoadedMapName (64768 + 2167 =
            // 66935); here they are decoded as ASCII, cut at the first NUL and trimmed.
            this.MifName = Encoding.ASCII.GetString(payload, 2167, 13).Split('\0')[0].Trim();
            this.bytes = payload;
        }

        public static ArenaDosCurrentWorldV01 FromSaveGame(ReadOnlySpan<byte> saveGame)
        {
            if (saveGame.Length != ArenaDosSaveReaderV01.SaveGameLength) throw new InvalidDataException("DOS_SAVEGAME_SNAPSHOT_LENGTH_INVALID");
            // Copies from SaveOffset to the end; the constructor then checks the copied length and
            // dimensions.
            return new ArenaDosCurrentWorldV01(saveGame.Slice(SaveOffset).ToArray());
        }
        public static ArenaDosCurrentWorldV01 FromBase64(string encoded)
        {
            // Inverse of ToBase64; malformed Base64 becomes InvalidDataException, and a wrong
            // decoded length or dimension throws from the constructor.
            try { return new ArenaDosCurrentWorldV01(Convert.FromBase64String(encoded)); }
            catch (FormatException exception) { throw new InvalidDataException("DOS_CURRENT_WORLD_BASE64_INVALID", exception); }
        }
        public string ToBase64() { return Convert.ToBase64String(this.bytes); }
        public ushort Map1WordAt(int x, int y) { return this.Word(0, x, y); }
        public ushort FloorWordAt(int x, int y) { return this.Word(1, x, y); }
        public ushort Map2WordAt(int x, int y) { return this.Word(2, x, y); }

        /// <summary>
        /// Rows always use a stride of 128 words, whatever Width is, and coordinates are checked
        /// against Width and Height. For layer 1, x 3, y 2 the offset is 3559 + 32768 + 2 × (2 ×
        /// 128 + 3) = 36845.
        /// </summary>
        private ushort Word(int layer, int x, int y)
        {
            if (x < 0 || x >= this.Width || y < 0 || y >= this.Height) throw new ArgumentOutOfRangeException(nameof(x), "Outside the original active map dimensions.");
            int offset = MetadataBytes + layer * LayerBytes + 2 * (y * 128 + x);
            return BinaryPrimitives.ReadUInt16LittleEndian(this.bytes.AsSpan(offset));
        }
    }

    public static class ArenaDosSaveReaderV01
    {
        public const int EngineLength = 17983;
        /// <summary>
        /// Covers exactly the player record plus the player data: 1054 + 2609 = 3663 bytes.
        /// </summary>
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
        /// <summary>
        /// Stems read for every slot, each with its exact expected length; null for LOG accepts any
        /// length.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, int?> RequiredFiles = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase)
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
        /// Lists slots 0 to 9 that have both SAVEENGN.NN and SAVEGAME.NN; the other required files
        /// are not checked here, so ReadSlot can still throw for a listed slot.
        /// </summary>
        public static IReadOnlyList<int> DiscoverSlots(string selectedDirectory)
        {
            string directory = ResolveArenaDirectory(selectedDirectory);
            List<int> result = new List<int>();
            for (int slot = 0; slot <= 9; slot++)
            {
                // Two-digit suffix, so slot 3 gives ".03".
                string suffix = "." + slot.ToString("00", CultureInfo.InvariantCulture);
                string ignored;
                if (TryFindFile(directory, "SAVEENGN" + suffix, out ignored)
                    && TryFindFile(directory, "SAVEGAME" + suffix, out ignored))
                    result.Add(slot);
            }
            return result;
        }

        /// <summary>
        /// Every required file must exist and match its length before any parsing; the first
        /// missing or wrong-length file throws and nothing is returned.
        /// </summary>
        public static ArenaDosSaveSlotV01 ReadSlot(string selectedDirectory, int slot)
        {
            if (slot < 0 || slot > 9) throw new ArgumentOutOfRangeException(nameof(slot));
            string directory = ResolveArenaDirectory(selectedDirectory);
            string suffix = "." + slot.ToString("00", CultureInfo.InvariantCulture);
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, int?> requirement in RequiredFiles)
            {
                string stem = requirement.Key;
                int? expected = requirement.Value;
                string actualName = stem + suffix;
                byte[] bytes = File.ReadAllBytes(RequireFile(directory, actualName));
                if (expected.HasValue && bytes.Length != expected.Value)
                    throw new InvalidDataException("DOS_SAVE_FILE_LENGTH_INVALID:" + actualName + ":" + bytes.Length + ":" + expected.Value);
                // files is keyed by stem and digests by the actual name with suffix, so later
                // lookups use stems.
                files.Add(stem, bytes);
                digests.Add(actualName, Sha256(bytes));
            }

            // The copy lets descrambling proceed without altering the buffer whose digest was
            // already recorded.
            byte[] engine = files["SAVEENGN"].ToArray();
            TransformEnginePrefixInPlace(engine);
            ArenaDosPlayerRecordV01 player = ParsePlayer(engine.AsSpan(0, PlayerRecordLength));
            ArenaDosPlayerDataV01 playerData = ParsePlayerData(engine.AsSpan(PlayerRecordLength, PlayerDataLength));
            Dictionary<string, byte[]> sidecars = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in Directory.EnumerateFiles(directory, "*"))
            {
                string name = Path.GetFileName(path);
                // A sidecar carries this slot's suffix, is not a required file, and has a name
                // beginning with WILD, IN or RE.
                if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                    || RequiredFiles.Keys.Any(stem => name.Equals(stem + suffix, StringComparison.OrdinalIgnoreCase))
                    || (!name.StartsWith("WILD", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("IN", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("RE", StringComparison.OrdinalIgnoreCase)))
                    continue;
                byte[] bytes = File.ReadAllBytes(path);
                sidecars.Add(name, bytes);
                digests.Add(name, Sha256(bytes));
            }
            // Throws unless SAVEGAME is exactly 166631 bytes, a length the loop above has already
            // enforced.
            ArenaDosCurrentWorldV01 world = ArenaDosCurrentWorldV01.FromSaveGame(files["SAVEGAME"]);
            return new ArenaDosSaveSlotV01
            {
                SlotNumber = slot,
                SourceDirectory = directory,
                Player = player,
                PlayerData = playerData,
                DecodedEngineBytes = engine,
                SaveGameBytes = files["SAVEGAME"],
                CurrentWorld = world,
                StatesBytes = files["STATES"],
                CustomSpellBytes = files["SPELLS"],
                StandardSpellBytes = files["SPELLSG"],
                AutomapBytes = files["AUTOMAP"],
                CityDataBytes = files["CITYDATA"],
                JournalBytes = files["LOG"],
                OptionalSidecars = sidecars,
                SourceFileSha256 = digests,
                PlayerX = U16(files["SAVEGAME"], 67016),
                PlayerZ = U16(files["SAVEGAME"], 67018),
                PlayerY = U16(files["SAVEGAME"], 67020),
                DungeonLevelIndex = files["SAVEGAME"][64770],
                LoadedMapName = DecodeDosText(files["SAVEGAME"].AsSpan(66935, 13)),
                PlayerFacingHeading = U16(files["SAVEGAME"], 67026)
            };
        }

        /// <summary>
        /// Returns the given directory if it holds any SAVEENGN.NN file, otherwise a direct child
        /// named ARENA that does; only SAVEENGN is checked, and only one level down.
        /// </summary>
        public static string ResolveArenaDirectory(string selectedDirectory)
        {
            if (string.IsNullOrWhiteSpace(selectedDirectory)) throw new ArgumentException("DOS save source directory is required.", nameof(selectedDirectory));
            string direct = Path.GetFullPath(selectedDirectory);
            if (!Directory.Exists(direct)) throw new DirectoryNotFoundException(direct);
            if (ContainsEngineSlot(direct)) return direct;
            foreach (string child in Directory.EnumerateDirectories(direct))
                if (Path.GetFileName(child).Equals("ARENA", StringComparison.OrdinalIgnoreCase) && ContainsEngineSlot(child)) return child;
            throw new InvalidDataException("DOS_SAVE_DIRECTORY_HAS_NO_COMPLETE_SLOT");
        }

        /// <summary>
        /// XOR is its own inverse, so two calls restore the input; bytes past the 3663-byte prefix
        /// are left untouched.
        /// </summary>
        public static void TransformEnginePrefixInPlace(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            if (bytes.Length < ScrambledPrefixLength) throw new InvalidDataException("DOS_SAVE_ENGINE_PREFIX_TRUNCATED");
            for (int index = 0; index < ScrambledPrefixLength; index++)
            {
                // Key for index 0: value 3663 = 0x0E4F, count 15, and rotating right by 15 gives
                // 0x1C9E, so byte 0 is XORed with 0x9E. The value falls from 3663 to 1, so the
                // checked cast cannot overflow.
                ushort value = checked((ushort)(ScrambledPrefixLength - index));
                int count = value & 0x0F;
                // A low nibble of zero leaves the value unrotated; the cast keeps the low 16 bits
                // of the combined shifts.
                ushort rotated = count == 0 ? value : (ushort)((value >> count) | (value << (16 - count)));
                bytes[index] ^= checked((byte)(rotated & 0xFF));
            }
        }

        private static ArenaDosPlayerRecordV01 ParsePlayer(ReadOnlySpan<byte> value)
        {
            if (value.Length != PlayerRecordLength) throw new InvalidDataException("DOS_SAVE_PLAYER_LENGTH_INVALID");
            // The count sits right after the 40 inventory slots (110 + 40 × 19 = 870); the 160 cap
            // keeps the id slice within 871 to 1030, ending before NpcGold at 1031.
            byte spellCount = value[870];
            if (spellCount > 160) throw new InvalidDataException("DOS_SAVE_SPELL_COUNT_INVALID");
            List<ArenaDosInventoryItemV01> inventory = new List<ArenaDosInventoryItemV01>();
            for (int slot = 0; slot < InventoryCapacity; slot++)
            {
                ReadOnlySpan<byte> raw = value.Slice(110 + slot * InventoryRecordLength, InventoryRecordLength);
                // An all-zero 19-byte record counts as an empty slot and is skipped.
                if (!IsZero(raw))
                    inventory.Add(new ArenaDosInventoryItemV01(slot, raw[0], U16(raw, 1), raw[3], raw[4], raw[5], U16(raw, 6), U16(raw, 8), U32(raw, 10), raw[14], raw[15], raw[16], raw[17], raw[18], raw.ToArray()));
            }
            ushort[] actorValues = new ushort[16];
            for (int index = 0; index < actorValues.Length; index++) actorValues[index] = U16(value, 57 + index * 2);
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
            if (value.Length != PlayerDataLength) throw new InvalidDataException("DOS_SAVE_PLAYER_DATA_LENGTH_INVALID");
            ushort[] dateTimeParts = new ushort[5];
            for (int index = 0; index < dateTimeParts.Length; index++) dateTimeParts[index] = U16(value, 14 + index * 2);
            ushort[] pickedLocks = new ushort[32];
            // Thirty-two words end at 2565, just before the refresh-phase word at 2566.
            for (int index = 0; index < pickedLocks.Length; index++) pickedLocks[index] = U16(value, 2502 + index * 2);
            return new ArenaDosPlayerDataV01
            {
                Gold = U32(value, 0), Blessing = U16(value, 4), Flags2 = U16(value, 6), GameOptions = U16(value, 8),
                GameTime = U32(value, 10), DateTimeParts = dateTimeParts, MovementAngle = U16(value, 28), Flags6 = U16(value, 30),
                JumpPhase = value[33], Flags7 = value[34], WorldMode = value[36], RandomDungeonSeed = U32(value, 58),
                WildernessX = U16(value, 62), WildernessY = U16(value, 64), WildernessBlockX = U16(value, 70), WildernessBlockY = U16(value, 72),
                ReturnBlockX = U16(value, 74), ReturnBlockY = U16(value, 76), ReturnX = U16(value, 78), ReturnY = U16(value, 80),
                ReturnAngle = U16(value, 82), WildernessSeed = U32(value, 84), DynamicTriggers = value.Slice(96, 48).ToArray(),
                Keyring = value.Slice(144, 14).ToArray(), Buffs = value.Slice(158, 960).ToArray(), CurrentCity = value.Slice(1120, 56).ToArray(),
                Weather = value.Slice(1176, 36).ToArray(), CityQuests = value.Slice(2056, 164).ToArray(), PalaceQuests = value.Slice(2220, 208).ToArray(),
                RumorBuffer = value.Slice(2428, 52).ToArray(), MainQuest = value.Slice(2484, 10).ToArray(), PickedLocks = pickedLocks,
                OriginalGeneratedQuestRefreshPhase = U16(value, 2566), WorldX = U16(value, 2572), WorldY = U16(value, 2574),
                ExteriorContactMapWordOffset = U16(value, 2576), Portrait = value.Slice(2578, 9).ToArray(), ArtifactQuest = value.Slice(2587, InventoryRecordLength).ToArray(),
                LootRecordCount = value[2608]
            };
        }

        /// <summary>
        /// True when any file from SAVEENGN.00 to SAVEENGN.09 exists.
        /// </summary>
        private static bool ContainsEngineSlot(string directory) { return Enumerable.Range(0, 10).Any(slot => { string ignored; return TryFindFile(directory, "SAVEENGN." + slot.ToString("00", CultureInfo.InvariantCulture), out ignored); }); }
        private static string RequireFile(string directory, string name)
        {
            string result;
            if (!TryFindFile(directory, name, out result)) throw new InvalidDataException("DOS_SAVE_REQUIRED_FILE_MISSING:" + name);
            return result;
        }
        private static bool TryFindFile(string directory, string name, out string path)
        {
            // Re-enumerates the whole directory on each call and takes the first case-insensitive
            // name match; an empty path signals not found.
            path = Directory.EnumerateFiles(directory, "*").FirstOrDefault(candidate => Path.GetFileName(candidate).Equals(name, StringComparison.OrdinalIgnoreCase)) ?? "";
            return path.Length != 0;
        }
        private static string DecodeDosText(ReadOnlySpan<byte> value)
        {
            // Text ends at the first NUL or at the span end. Bytes outside 32 to 126 become '?',
            // so 41 42 01 43 00 gives "AB?C", which is then trimmed.
            int end = value.IndexOf((byte)0);
            if (end < 0) end = value.Length;
            char[] chars = new char[end];
            for (int index = 0; index < end; index++) chars[index] = value[index] < 32 || value[index] > 126 ? '?' : (char)value[index];
            return new string(chars).Trim();
        }
        private static bool IsZero(ReadOnlySpan<byte> value) { foreach (byte item in value) if (item != 0) return false; return true; }
        /// <summary>
        /// Slice throws if the read would pass the end of the span.
        /// </summary>
        private static ushort U16(ReadOnlySpan<byte> value, int offset) { return BinaryPrimitives.ReadUInt16LittleEndian(value.Slice(offset, 2)); }
        private static uint U32(ReadOnlySpan<byte> value, int offset) { return BinaryPrimitives.ReadUInt32LittleEndian(value.Slice(offset, 4)); }
        /// <summary>
        /// Yields 64 lowercase hex characters with the separators removed.
        /// </summary>
        private static string Sha256(byte[] value) { using (SHA256 sha256 = SHA256.Create()) return BitConverter.ToString(sha256.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
    }
}
