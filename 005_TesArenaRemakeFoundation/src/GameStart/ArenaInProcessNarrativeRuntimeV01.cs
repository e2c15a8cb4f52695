using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// The narrative artifacts of one source session (descriptive map text, speech sections and
    /// clips, quest core and records). The on-demand narrative index must be present and match its
    /// pinned SHA-256, or the runtime is refused. Artifacts are files the content build placed in
    /// the session's on-demand cache under Narrative/ (Descriptive/MAPID.json, Speech/SECTION.json,
    /// QuestCore.json, Records/PATH; plain choices for the layout); a missing one is refused with
    /// its key. A speech clip is decoded from its original VOC member, named by the clip's entry in
    /// a speech section. The compiler that would build the artifacts from the original files is not
    /// in the code base.
    /// </summary>
    public sealed class ArenaInProcessNarrativeRuntimeV01
    {
        private readonly IArenaRuntimeContentService content;
        private readonly string narrativeRoot;
        private readonly Func<string, ArenaNarrativeMapAuthorityV01> mapAuthority;

        public ArenaInProcessNarrativeRuntimeV01(IArenaRuntimeContentService content, string onDemandRoot,
            string narrativeIndexPath, string descriptiveBlueprintPath, string questBlueprintPath,
            string speechTimingPath, Func<string, ArenaNarrativeMapAuthorityV01> mapAuthority)
        {
            this.content = content ?? throw new ArgumentNullException(nameof(content));
            this.mapAuthority = mapAuthority ?? throw new ArgumentNullException(nameof(mapAuthority));
            if (string.IsNullOrWhiteSpace(onDemandRoot)) throw new InvalidOperationException("NARRATIVE_ON_DEMAND_CACHE_NOT_ACTIVE");
            if (string.IsNullOrWhiteSpace(narrativeIndexPath) || !File.Exists(narrativeIndexPath))
                throw new InvalidDataException("NARRATIVE_INDEX_MISSING:" + narrativeIndexPath);
            string sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(narrativeIndexPath))).ToLowerInvariant();
            if (!string.Equals(sha256, ArenaNarrativeContentProviderV01.NarrativeIndexSha256, StringComparison.Ordinal))
                throw new InvalidDataException("NARRATIVE_INDEX_IDENTITY_MISMATCH");
            narrativeRoot = ArenaRuntimeContentRootV01.ResolveOwnedPath(onDemandRoot, "Narrative");
        }

        public bool HasDescriptiveMap(string mapId)
        {
            content.SourceSession.VerifyStillValid();
            return File.Exists(ArtifactPath("Descriptive/" + SafeName(mapId) + ".json"));
        }

        public ArenaNarrativeArtifactV01 RequireDescriptiveMap(string mapId) => Require("Descriptive/" + SafeName(mapId) + ".json");

        public ArenaNarrativeArtifactV01 RequireSpeechSection(string sectionId) => Require("Speech/" + SafeName(sectionId) + ".json");

        public ArenaNarrativeArtifactV01 RequireQuestCore() => Require("QuestCore.json");

        public ArenaNarrativeArtifactV01 RequireQuestRecord(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentException("Quest record path is required.", nameof(targetPath));
            return Require("Records/" + targetPath.Replace('\\', '/'));
        }

        public ArenaNarrativeSpeechClipProductV01 RequireSpeechClip(string clipName)
        {
            if (string.IsNullOrWhiteSpace(clipName)) throw new ArgumentException("Clip name is required.", nameof(clipName));
            content.SourceSession.VerifyStillValid();
            // The clip's entry (clip_name, source_name) in one of the speech sections names its
            // source member. RouteSha256 is the hash of that section, and both decoded hashes are
            // the hash of the decoded 16-bit samples; no WAV file is written (plain choices).
            string speech = ArtifactPath("Speech");
            foreach (string section in Directory.Exists(speech) ? Directory.GetFiles(speech, "*.json") : Array.Empty<string>())
            {
                byte[] route = File.ReadAllBytes(section);
                using JsonDocument document = JsonDocument.Parse(route);
                if (!document.RootElement.TryGetProperty("clips", out JsonElement clips)) continue;
                foreach (JsonElement clip in clips.EnumerateArray())
                {
                    if (!clip.TryGetProperty("clip_name", out JsonElement name) || name.GetString() != clipName) continue;
                    byte[] source = content.SourceSession.Open(clip.GetProperty("source_name").GetString()).Memory.ToArray();
                    short[] samples = DecodeVoc(source, clipName, out int sampleRate);
                    string decoded = Sha256(MemoryMarshal.AsBytes(samples.AsSpan()));
                    return new ArenaNarrativeSpeechClipProductV01(clipName, Sha256(route), content.SourceSession.Identity,
                        sampleRate, samples, "", Sha256(source), decoded, decoded);
                }
            }
            throw new FileNotFoundException("NARRATIVE_SPEECH_CLIP_UNAVAILABLE:" + clipName);
        }

        /// <summary>
        /// Decodes a Creative Voice (VOC) file: "Creative Voice File" and 0x1A, the header size word
        /// at 0x14, then typed blocks from there, each a type byte and (except the terminator, type
        /// 0) a 3-byte length. Type 1 is sound data: a time-constant byte (rate 1000000 / (256 - tc))
        /// and a codec byte, 0 being 8-bit unsigned PCM; type 2 continues it; markers (4) and text (5)
        /// hold no sound and are skipped. Samples are widened to 16 bits: (b - 128) * 256.
        /// </summary>
        private static short[] DecodeVoc(byte[] data, string clipName, out int sampleRate)
        {
            if (data.Length < 0x16 || !data.AsSpan(0, 20).SequenceEqual("Creative Voice File\x1A"u8))
                throw new InvalidDataException("NARRATIVE_SPEECH_CLIP_VOC_SIGNATURE_INVALID:" + clipName);
            var samples = new List<short>();
            sampleRate = 0;
            int offset = BitConverter.ToUInt16(data, 0x14);
            while (offset >= data.Length || data[offset] != 0)
            {
                if (offset + 4 > data.Length) throw new InvalidDataException("NARRATIVE_SPEECH_CLIP_VOC_TRUNCATED:" + clipName);
                int type = data[offset], start = offset + 4;
                offset = start + (data[offset + 1] | data[offset + 2] << 8 | data[offset + 3] << 16);
                if (offset > data.Length || (type == 1 && offset < start + 2)) throw new InvalidDataException("NARRATIVE_SPEECH_CLIP_VOC_TRUNCATED:" + clipName);
                if (type == 4 || type == 5) continue;
                if (type == 1)
                {
                    // Another codec (ADPCM and the like) is refused; so is a rate change inside one clip.
                    int rate = 1000000 / (256 - data[start]);
                    if (data[start + 1] != 0) throw new InvalidDataException("NARRATIVE_SPEECH_CLIP_VOC_CODEC_UNSUPPORTED:" + clipName + ":" + data[start + 1]);
                    if (sampleRate != 0 && rate != sampleRate) throw new InvalidDataException("NARRATIVE_SPEECH_CLIP_VOC_RATE_CHANGED:" + clipName);
                    sampleRate = rate;
                    start += 2;
                }
                else if (type != 2 || sampleRate == 0)
                    throw new InvalidDataException("NARRATIVE_SPEECH_CLIP_VOC_BLOCK_UNSUPPORTED:" + clipName + ":" + type);
                for (int index = start; index < offset; index++) samples.Add((short)((data[index] - 128) << 8));
            }
            return samples.ToArray();
        }

        private static string Sha256(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

        private ArenaNarrativeArtifactV01 Require(string key)
        {
            content.SourceSession.VerifyStillValid();
            string path = ArtifactPath(key);
            if (!File.Exists(path)) throw new FileNotFoundException("NARRATIVE_ARTIFACT_UNAVAILABLE:" + key, path);
            return new ArenaNarrativeArtifactV01(key, path);
        }

        private string ArtifactPath(string key) => ArenaRuntimeContentRootV01.ResolveOwnedPath(narrativeRoot, key);

        private static string SafeName(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Narrative id is required.", nameof(id));
            var value = new StringBuilder(id.Length);
            foreach (char c in id) value.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return value.ToString();
        }

        /// <summary>
        /// Decodes DOS code page 437 text: bytes below 128 map to the same code point, higher
        /// bytes through the code page table (0xFF is a no-break space).
        /// </summary>
        public static string DecodeCp437(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            const string tail = "\u00C7\u00FC\u00E9\u00E2\u00E4\u00E0\u00E5\u00E7\u00EA\u00EB\u00E8\u00EF\u00EE\u00EC\u00C4\u00C5\u00C9\u00E6\u00C6\u00F4\u00F6\u00F2\u00FB\u00F9\u00FF\u00D6\u00DC\u00A2\u00A3\u00A5\u20A7\u0192\u00E1\u00ED\u00F3\u00FA\u00F1\u00D1\u00AA\u00BA\u00BF\u2310\u00AC\u00BD\u00BC\u00A1\u00AB\u00BB\u2591\u2592\u2593\u2502\u2524\u2561\u2562\u2556\u2555\u2563\u2551\u2557\u255D\u255C\u255B\u2510\u2514\u2534\u252C\u251C\u2500\u253C\u255E\u255F\u255A\u2554\u2569\u2566\u2560\u2550\u256C\u2567\u2568\u2564\u2565\u2559\u2558\u2552\u2553\u256B\u256A\u2518\u250C\u2588\u2584\u258C\u2590\u2580\u03B1\u00DF\u0393\u03C0\u03A3\u03C3\u00B5\u03C4\u03A6\u0398\u03A9\u03B4\u221E\u03C6\u03B5\u2229\u2261\u00B1\u2265\u2264\u2320\u2321\u00F7\u2248\u00B0\u2219\u00B7\u221A\u207F\u00B2\u25A0\u00A0";
            var value = new StringBuilder(data.Length);
            foreach (var b in data) { value.Append(b < 128 ? (char)b : tail[b - 128]); }
            return value.ToString();
        }
    }
}
