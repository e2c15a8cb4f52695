/*
 * Serves a fixed table of embedded payloads, each held as base64 text of gzip data together with
 * its expected decompressed byte length and SHA-256 hex digest. A caller's key is normalized to
 * forward slashes with no leading slash and looked up in that table. On the first request for a
 * key, the payload is decompressed, checked against both the length and the digest, and kept in a
 * shared cache; later requests reuse the cached bytes. The direct-source session check runs before
 * the lookup and again after the cache step, and each caller receives its own clone. SupportsAsset
 * and QualifiedAssetCount answer from the table alone, without decoding anything or touching the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TesArenaRemake.Foundation.GameStart
{
    // Compressed, hash-verified presentation metadata. Access is gated by the
    // validated Arena direct-source session.
    internal static class ArenaInProcessPresentationStaticMetadataV01
    {
        // Payloads returned by RequireCanonicalAsset are always fresh copies,
        // so no caller can mutate the shared cache.
        internal static bool SupportsAsset(string compatibleAssetKey)
        {
            // Null, empty and whitespace-only keys return false before Normalize runs. Any other
            // key is normalized and then matched ordinally, so the match is case-sensitive. For
            // example,
            // "\Arena\ClassicOriginal\Presentation\Data\ARENA_PALETTE_FIDELITY_REGISTRY_V01.json"
            // matches, but the same path in lower case does not. This method only reads the static
            // table and makes no session check, so it can be called to probe a key before
            // RequireCanonicalAsset is used.
            return !string.IsNullOrWhiteSpace(compatibleAssetKey)
                && Payloads.ContainsKey(Normalize(compatibleAssetKey));
        }

        /// <summary>
        /// Returns the verified decompressed bytes for a key, or throws InvalidOperationException.
        /// The message carries a fixed prefix plus the normalized key and names the failing stage:
        /// an unknown key, a length mismatch or a SHA-256 mismatch. A failed check throws before
        /// anything is stored in the cache, so every later call for that key decodes and checks the
        /// payload again rather than returning bad bytes.
        /// </summary>
        internal static byte[] RequireCanonicalAsset(string compatibleAssetKey)
        {
            // The session is checked before any lookup or decoding, so a call made outside a valid
            // session does no decompression work.
            ArenaDirectSourceRuntimeV01.ValidatedSourceSession.VerifyStillValid();
            // A null key becomes an empty string here, finds no table entry and ends in the
            // unsupported-asset exception, with nothing after the colon in the message.
            string normalizedKey = Normalize(compatibleAssetKey);
            PayloadSpec spec;
            // All shown table entries are non-null, so the null test only guards the table's
            // contract. An unknown key is rejected before the lock is taken, so the cache only
            // ever holds keys that exist in Payloads.
            if (!Payloads.TryGetValue(normalizedKey, out spec) || spec == null)
            {
                throw new InvalidOperationException(
                    "ARENA_PRESENTATION_STATIC_ASSET_UNSUPPORTED:" + normalizedKey);
            }
            // Holds either the newly decoded array or the cached one. In both cases it is the
            // shared instance, which is why the return path clones it.
            byte[] result;
            // The cache check, the decode and the store all happen inside one lock. Two threads
            // asking for the same key at the same time therefore decode it only once, and the
            // Dictionary, which has no thread safety of its own, is never read while another
            // thread writes to it. The cost is that decoding one large payload makes callers wait,
            // even callers that want a different key.
            lock (Sync)
            {
                byte[] cached;
                // A stored null is treated like a missing entry, so that entry would simply be
                // decoded and stored again.
                if (!Cache.TryGetValue(normalizedKey, out cached)
                    || cached == null)
                {
                    // Decompression runs only on a cache miss. Corrupt base64 or corrupt gzip data
                    // makes Inflate throw its own exception, which leaves the lock and escapes
                    // from this method without any cache entry being stored.
                    result = Inflate(spec.GzipBase64);
                    // The length check is cheaper than hashing, so it runs first. For example, the
                    // first table entry must decompress to exactly 633 bytes; 632 or 634 bytes
                    // stop the call here, before any SHA-256 work.
                    if (result.Length != spec.Length)
                    {
                        throw new InvalidOperationException(
                            "ARENA_PRESENTATION_STATIC_LENGTH_MISMATCH:"
                            + normalizedKey);
                    }
                    // The stored digest is compared case-insensitively. Sha256Hex always produces
                    // lower-case hex, so a table entry written in upper case would still match.
                    if (!string.Equals(
                            Sha256Hex(result), spec.Sha256,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "ARENA_PRESENTATION_STATIC_SHA256_MISMATCH:"
                            + normalizedKey);
                    }
                    // The array is stored only after both checks pass, so every cached array has
                    // already been verified against its spec.
                    Cache[normalizedKey] = result;
                }
                else
                {
                    // A cache hit skips decompression and hashing completely. It relies on cached
                    // arrays never being changed, which holds because callers only ever receive
                    // clones.
                    result = cached;
                }
            }
            // The session check runs again after the lock is released. It is therefore checked
            // both before and after the possibly slow decode, and it comes ahead of handing any
            // bytes back.
            ArenaDirectSourceRuntimeV01.ValidatedSourceSession.VerifyStillValid();
            // Clone makes a shallow copy, which for a byte array is a full copy of its contents. A
            // caller who writes into the returned array changes only its own copy, never the
            // cached one.
            return (byte[])result.Clone();
        }

        /// <summary>
        /// Reports how many keys the table holds (27 entries as shown), not how many have been
        /// decoded or cached so far. It makes no session check.
        /// </summary>
        internal static int QualifiedAssetCount
        {
            get { return Payloads.Count; }
        }

        /// <summary>
        /// Maps a caller's key onto the form used by the table keys: "\" becomes "/" and any
        /// leading "/" characters are removed. For example, "//Arena/X.json" becomes
        /// "Arena/X.json". Case, trailing spaces and embedded "./" parts are left as they are, so
        /// such variants do not match.
        /// </summary>
        private static string Normalize(string value)
        {
            // TrimStart runs after Replace, so leading backslashes are removed too. For example,
            // "\\Arena\x.json" first becomes "//Arena/x.json" and then "Arena/x.json".
            return (value ?? string.Empty)
                .Replace('\\', '/')
                .TrimStart('/');
        }

        /// <summary>
        /// Turns one table string back into bytes in three steps: base64 decode, gzip decompress,
        /// then copy into memory. Because the output stream grows as it is written, no size is
        /// trusted up front; the length is compared only afterwards, in RequireCanonicalAsset.
        /// </summary>
        private static byte[] Inflate(string gzipBase64)
        {
            // The decoded buffer is wrapped in a read-only MemoryStream. Passing false for
            // leaveOpen means that disposing the GZipStream also closes this input stream. An
            // invalid base64 string throws FormatException at this point, before any stream is
            // created.
            using (MemoryStream input = new MemoryStream(
                Convert.FromBase64String(gzipBase64), false))
            using (GZipStream gzip = new GZipStream(input,
                CompressionMode.Decompress, false))
            using (MemoryStream output = new MemoryStream())
            {
                // Reads the whole gzip stream to its end. A damaged gzip header or a damaged block
                // surfaces here as an exception from GZipStream.
                gzip.CopyTo(output);
                // ToArray returns a new array sized to the bytes actually written, not to the
                // stream's internal buffer. The array stays valid after the using block disposes
                // the stream.
                return output.ToArray();
            }
        }

        /// <summary>
        /// Hashes the decompressed bytes and renders the digest as text in the same form as the
        /// table's stored digests.
        /// </summary>
        private static string Sha256Hex(byte[] payload)
        {
            // A new SHA256 instance is created for each call and disposed right after it, so no
            // hashing state is shared between threads. That matters even though the calls are made
            // under Sync today.
            using (SHA256 digest = SHA256.Create())
            {
                byte[] hash = digest.ComputeHash(payload);
                // The capacity is set to two hex characters per hash byte, which is 64 characters
                // for SHA-256's 32-byte digest, so the builder never needs to grow.
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // The "x2" format writes each byte as exactly two lower-case hex digits with
                    // zero padding. For example, byte 10 becomes "0a" and byte 255 becomes "ff",
                    // which keeps the total at 64 characters.
                    builder.Append(hash[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }
        /// <summary>
        /// The single lock object for all Cache access. Any new code that reads or writes Cache
        /// must take this lock as well.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Maps a normalized key to its verified decompressed bytes. Entries are only added, never
        /// removed, so the cache holds at most one array per table key. The arrays in it must never
        /// be handed out directly; callers receive clones.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Cache
            = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>
        /// The fixed table of supported assets. Its keys are already in normalized form, using
        /// forward slashes and no leading slash, and they are matched ordinally and
        /// case-sensitively. Each value gives the expected decompressed length, the lower-case
        /// SHA-256 hex digest and the base64 gzip text. The three values for a key must be changed
        /// together, or RequireCanonicalAsset will throw a length or hash mismatch for that key.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, PayloadSpec>
            Payloads = new Dictionary<string, PayloadSpec>(StringComparer.Ordinal)
        {
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_ANIMATED_SURFACE_REGRESSION_V01.json",
              new PayloadSpec(
                    633,
                    "506646d9a94fc9e14b1322f4ec0f83dd6b1a4defe34df9f83ac7e103b7df174c",
                    "H4sIAAAAAAACA21SXU+DMBR9368gPBtTyxjgGzK2kCgaNjXGmKajt64J0NmWqDH+d1sY8SPy0tPDuae95/Zj5nk+vB2gNsCIhpceuhpIK3RLTb0H7Z976MSJuHgzvQIimKX8tMrLlKRlcZVu8yXZ3FarNMtJla+rfLMprktyh878oVC0h0bUwhBOW9G8E93vtBGmN0J2hDaNfAVnyWmjYSjQslf2DlzRFogCqRgo0T3/q32lBhTthCU/7N4yTLTQaevtrv44cJ4X4KEJ950hNKCnkfDHY2rZd8YWhL/Y4egfNt8mE8ATCCYw/+XeSHmwBkb1cGQUaDBjc1O2Izt2LRh0Np13F/K9zbayGZ9WWeEfhUeZ3lMcLpwIWRBiygLgmOL5LkGQxDEARzgMIoZ5ssBJFM0hYTHgKKkDiHYYzaMQFpzxeDI2onUhM6EPUgs3nGHOWZbfuAlfXN+WS7ve5OWyKNdkWWy2RZltySq9Ki4f7H61yu2j2Bbp5R9LDbXs2PCSTlFsf33OPmdfhFx9bXkCAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_CLASSIC_PRESENTATION_CONTRACT_V02.json",
              new PayloadSpec(
                    2773,
                    "a3fd04b8495b4eccadacbfc7a37bce1a0b2fd511a375892aace7f83aea314bbb",
                    "H4sIAAAAAAACA6VWW2/iOBR+76+IeNqV5qEdaaXR7pMbDPUqJEzi0MtqdWQSF6zNTY5DS0fz3+c4FwhMKzRagYDY5/Kd23f4duU4E5EksjIyhdoIbVSxgbQpNrIsICnzShi1Vpky+8mfzmR1feNUunxWmawdLXOhCkfleWPEOpOOKqrG1H85q+vPjkjT2slVXaM9ZyMLqVXiPItcZXunfMHHeqsq50WZbdkYJ9mKYmMlByzWS9okBr9lLQuDKMpi8snCtaDQv4ZaZjKx54izMFokxkL0g3BBPPZEpxAFcehSYFPqc8YZjYD4U5iRBfMeIaRzFvHQnga+9zjY7gyBSq0tElKfgOuRKGIuLEMaoSXCWeCDG/g8JC4HDPZMd4fBWbRtvg6XpU5VIYwcg/2GV7YAWqudyOzNSDciCwou9Tz88DkNe/Au8+dH7ySCOcotPdJFYF3JDE1hzqS2Zn6ry0YnEl4/OZivXZvIT05/uP/9REumG1lbpd7j0osxOyEsmI8/ruGPFs+ggtZkBhhX56jPtkdXHgSuG4eYPHwOwilaeqJhALckotNBuyi12bYFo3NM6YpC7DP+CE+DQA+x1Ao7wwou2KzLxzW+OoRnsq9WjJKIn53ve3z8brhoCuzoTr7H/QBjxe5+P7qnGFhXes4W2DQ3EKwwsJvPX06S0im+jRQfofOM99/bXthiSG/YBFjxutHPAgE2u3faIpE4d8VmZAp7m99BvLRlXzF6jz0+C4MF2PJDtCQuHWA8Z9hwVjMG5rshhoaQbYCwGh209gYVXfZThlp2IuD+jvpAH5YecxkfhmlKIzdkS45dge/DLLlYZvz6GjMcEmD8GK0qUvmK5JKUWanfiXKdieQ/qNQr9pLIqq2ArWy0qo1KUOhZZLXsAa6xE7amkHV9QdCySYHmUpmUqbTxTBEWTkuEsDFnX+AWA3LviO9TL5qcaanxEPqBT88F8iYzqsr2P90jMSFbvaeKhNmP4zJg/qHLclXloqrP4FcikwaJ4sBvbVc/2HHvi4B8RLnNvxe4XU+ektqBC3RTGJXLQ/K1Ploc48OaFHUlNLIGtAU7uux8nRT6WNxcFKkwpd7DsBVQ8Z/O5il5YndyRjwk0WDGPIq0eTM4PxV0kc5CclmO0wceh8gaq8uyS+JRzikgZ/oIxBLT42Utj83vuGXbi5LEZwvC7caJQ2Roelljxjr0FwWnAZb5ZPNcRuPyX9YJbv+2A/JrSlgBGrLW11ESBf/te6PCNTpqOlhjlyVbHN6sfJHpuOsn4zUPeT+1B3AhmzOfdBw7qXG3ScjKpN2YB+PvWTVlhY2/2YP9h/KhVFOg8zLbIUmt5VbsVMecM8Jw9XoB7qx29X6NaYxrYDyH/Ti0Vl7QNHxM5lLUpruuyloZteu3VfwRHedK6w7I/yfj8crtQBRyI1oQb+cg7unJ+hwUDqjf3tsqg8JutKxwJOYUbgPOcUMRDnMaLChy03B0IsaD5YkMPg82X+SQuQPonzJ33LBX369+ANUv5b7VCgAA"
              )
            },
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_MAP_PRESENTATION_COMPILER_V02.json",
              new PayloadSpec(
                    1172,
                    "59bc69d6a486b522955d08736bb8c7129a2d65deadbe0fd19818ca05c9ff3c02",
                    "H4sIAAAAAAACA31T32+bMBB+719R8VxVaR/35oLToRGIIKmmTdPpYpzWGtjM2HRp1f99F0IgTbW+wfm7+374/HpxeRkIUzeqkmBsKW3w5fInFan8wJI4YisOSxZ+Y/c8uDqv59k8Tsb63TpOIpjH33lER7zg6Yqt4iyFZcLSIyjMFkvqgYQ/8KQ4r0ZZln8osjReEF0ExTqfs5B/ABDlap1P9VFgsWJ3dB5H71oSvuIB/f66OjFvQZVkPWA5Txks2PK9hYEqh4fZbT8rULrxDoTRzqJw1Pp6YKixgS3WqtqBlX+8snI/11kvBwna2Bor9SJLaMWTrHGiTbN8Qdp/kNdewSF3KMKvfMGI+uZoozXeCgkCHVbmEcyzPmdpHW7oSlXZ/keGM42h3h1srXmRejiks7fBXodWoXbtZA29MzU6JaDBSjonofWb1innnTIasKrMc0+zxao98kxNvqO4rJXiE3SN2mMFj1JLi66PiD5BlqoXMruaQlbl6biNRU1pnoIOrZURNHBCniLGDGrv8BNVXlvZmqojPSSwRGfsDrBtZS8qmLM4gTDJCh4FY4ANtUg9jG2s2dKS7cFhwooiDiHL4/s4ZUkwoE3pD056b5ruTwvZgrCyz2GzG3cNtuqv81YejQTWa6dqCaVqG3TiabqxIUezf9VBOi7eApu1Vm53Px4PRrvZDewfBKneqIoQ0Nuw3fn2dLNb2ishVUcaK4MlSWxQ/MZHeb5J05KjlRqvyd/1u3COL/CahgYXbxf/AK4eZQCUBAAA"
              )
            },
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_PALETTE_FIDELITY_REGISTRY_V01.json",
              new PayloadSpec(
                    520,
                    "5fbb0f368342884895299769bb7dee91aeb0b75c30c1a6dffbe0d91c6616e68e",
                    "H4sIAAAAAAACA12RT0/CQBDF73wK0rOHpf9cvFVYtUkF0zYmnCbT7rRsXFrSXQRi/O4uDUbDcd7LbyZv3tdkOvXQGLLQ4E7pM+xRk7UEmvADWwLUuj+S9B6mDWpDdxeATnuqLUnHKH0YyDiXjU6jTtYJoC6Al+RilcBbkomyFPCULkWWlhvIxXMuiiJdr+CdzbwRdGeh7rWjvtzohHqLXUcaJNW9pMu2ZZqLRQlFuc7FEjg8piUsXpLVSmTFuOQftTtoq/b67LjZ1aLODmd349BZp/pRfNVb3O0QKvyg/xmdsSWUNEB1tmNAfpVVJ+kEqvukwai+u4GGtoKqHcAccX9jmf4w1ARmi+74JRD5WM9Z0AQRZ8wPSUYYsYoFLI7veYyRL0MeRbzxMfBjyec8ngecBY4Jwzicoef2fv9+byxtoFYZF/Pv+YsscZ9e/JWQvKbZWEFalPlmLGDyPfkBdVMyBwgCAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_PRESENTATION_FAMILY_CROSSWALK_V01.json",
              new PayloadSpec(
                    4043,
                    "f687ca10fea8be716205bd7c79dde423f9e817dce7c9df57452c1081a8834ace",
                    "H4sIAAAAAAACA9WXUW/aMBDH3/kUUZ77sL7uzTgGeXXszHZgaJqsFMxmNRDkBKSu6nffJRBGpw22lq5EQihg393v7P/ZuYdeEITTYrEolmbli7nLbRm+Dz7D3zCAJOHIYIaUotioBGmKmEmkGFBGzOjddXj1u4kYxUSi0/M0+aRTSUw6Oj03QYxoTYyWiAMIjOHJaSuEtZAwjSjCNdALftpG9D8QrP9sBDZfasNwnrl87a25td+yjSs8rFs4QJSBJ6FIZFJ+w8WYmwGKKZsYAJHkY0olDCmRSkzg9/Yh3PnL89tsevfEIRd8N7zIVsbNTLGx3rvZdpu2IN5OCz/7uW8PzTcM2OXG+WK5sMuq9kW5JpICB3ywiBOhKKzoQIrYHHA0lnWwebZw+T3ErG37KWUR5UMTEV3nqEmcMKQPTFYuLypTVlm1rlHCNtmDGVuBmdI2OL8sQvPARmDQzH+8OpoLSKfJ5QgypnpiFKiGkRh28hzIrUba6OY10ceIsYuBbrVzDFpOkrOu8l6vzwHe22AhoyPUNE4gCBxrTOBtsb+1tF9SpnBMIoiHkQLVX0wmR4DhOI8gsSjlQwJr3+Zb70MfqTdX0b9nIEW9T0R3gFwROaLgdx/nUmr3JRWgxZjITtewrl8adoXcgWu2we3mNdugX+Q1+xzdjChjaEg6JJ2WuJvqaekvSkB/wT2GN3kiOVHqNa7b/0gv4+ic1+0J8n3f5+1XV1a+Bdp2j0/axV3Hh6VQCtRxs282w9Lmdlo56Lbv7H1tvSz8IsvddzsL4mw1aDKls2CVr8ugLNZ+agNvdw/Q9S0rVzno/Rpn0AmW4ArcXPceez8A+akFEMsPAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_TEXTURE_ORIENTATION_REGRESSION_V01.json",
              new PayloadSpec(
                    941,
                    "78ab08918f39d404c504f2a745bd9ee199f22b1a207e13538be0eb6e063c038a",
                    "H4sIAAAAAAACA5VSy1LCMBTd8xVM1y5g667iFTpKi2nKw82dTE0lMy1h0iBFh383STFUZKEzXbQn955X+tnr9wNWH6qKayVyLESjd4oHt/0gXmAMmJpngVkcPWeAUXwPS5yG5BFIGtzY3ZyLUmze7EKaZGQEGCeETjCbYZjiPIIF3OMDSaY4ewpXmM7CEbSbvNnyXPNXrERdMZ2veW1YBu7sZAPFqyUOCcQhUljSjAAmJIKYhjRKYiQwJpCm9nU+GLa8RSmlMmuf5sN87gaWYgEpdccWGVoEwjPyPjj5pxMPuSGXJTDI0VGLaluKXGhjWSmpkJWl3HPrsWBlzX/OKKmZFnJzdaqWO5VzZI0LfbK6kUqvnSyMTb452N7pCl++TTWXxg9n397k3uhhwfIuM2e1xq2shRbvHBt/4PvpZvcVtek92LZ0l1CaTDuoG6XJLHDI8aaTBTf8jTnJj9+SnRxesXNN/xU0jRpBn/GK4E/yX3/BfwX33HTqA17p9KK+VvCi6L8p2rvtHXtfo599xK0DAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Data/ARENA_TRANSPARENCY_REGRESSION_V01.json",
              new PayloadSpec(
                    467,
                    "7693b43baa21c4ed67c8fffd83443fc52cc834f6f3ba786e0a5474a2fa02ebc3",
                    "H4sIAAAAAAACA4WQwU7DMAyG732KKWcOA2kXbtUIqBKkU1uh7WR5rdtGpElIUlEJ8e5kXQUMDtyi35/jz35PVit2VFi/gJUTKehpdNIHWQMqZd6oYberFpWnq5l0suuDJu//AWszWBcxaXTMmcgFZ3OBJkt1oAZ6VOY800difVk0Fl9HgmP0kroDF1PUnaJvtJUqkDv9vcszUbElnMLoCORJhqUFFylURSrK3em9PUDBHwpellku4Hl9fW4apB3Q+gv9Zb4fXYs1xQ1tjxG42WzmskUFtVHQUIujCiB1Q9OXmkUXZCTmLuhIk8Pw6z7xNkaNYTkP36fbCtKy5BXkBdynT9nj4Yd5BZm44/uzb3CofZxBOvwRXCcfySfXTh2M0wEAAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_ACTOR_PRESENTATION_PROFILE_V01.json",
              new PayloadSpec(
                    1576,
                    "a3879abad636712b84123ab55f3595a2790a5b0063475ef66f2ba4bc5c03a162",
                    "H4sIAAAAAAACA61UXWvbMBR9768wee7WbbA9rDDQZKUVOJYrK2nLGEJxlFabYwVJ6Sil/31XVpzUtE9jb/H9OPfqnHPzdJJlE9WZjQrGdpOv2QSjkpUUo0IiLBiXtUCCZO++ZZxc0FoQTnJZsznHRE45mhFZk6s5KTGZnPZYu3BvnQmP0gcVdj5CIoxJJaDvO5uX+bE/IfJbmXO6IGUCWJq2XVrlVrHzWEE5wYKyEvaasZycZ7cS3dBaYliBIzlFmJYX8pqKywH90HLYs0jfaU5j29Z4eLRU3UqaLminmoGEmsxQKSiWFWdTWpAauivEgQkAYzNZV5zC7/49dcJbK9PunJZLfa8ejHURZopoIXHBanhzvxq5qQqKqZDzkpOaFQtIJJor+CYlcH1YcK2ACNX8HiGCNnuizUp3IfLstLftbtgcNcG6XK9NZ2KIrqJ0KgazoDfbVgXdRwbJs7XamPbxPNuobTZgQnqV+UZ3OmusdSvTQZvPlNPZ2rqlWUFd5nWrI65P+7Tm7j6Y7m4kW0EvLkUUJmqW6raq1SHoUVmFCiKAT5qDJ67mIFy+LzYPNoxKhzxwLwQogYE0woFPEKk+Ggsznku2IJzTnOwV2lrfcyLtn067sdenUcme/EEPVtOjFlsgGajpGZMbu+rXxwWqa/AI4/SCgjHfKD1MmpdUxOURbFUW4N0cwUXwocWuTaul6T2POCmRHMBfu2PwpFx8+Djuf9DO721wyHkFoidZnuA7Gd86GZzqPIi5GbmqT2/iEwaglykYEtJzKkZLMYQ3ZgvmiZcOlvUags9pdANSj8S7ZryA6wfChztKeqXIp89fxOVeK293rtHg7bV2umt0RP+RxiHvdfBnCOLqDLcKVm2YM3dg0vassttd23N/xvWd8cEZDbU9pYlKQWZVEQ/5sBVw9f6Xh+ee/pcBqKSzJNQ/TnhhoNczBl8MJzNFM1rcvjEKJv3sqeyV3qpI4+NIDcFRWVcRVkgK/8s3L44L/AwVeC7YXExOnk/+ArrKgcooBgAA"
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_ANIMATED_SURFACE_PROFILE_V01.json",
              new PayloadSpec(
                    4829,
                    "cfd08b2f562f3b644f5a0b2f90f068d77fbb277583c4b715dc2408690faf1ec9",
                    "H4sIAAAAAAACA+1XXXPiNhR9z6/QuI/tssaEAJsnx4hErb/WNsl+TEZjbBHUGpux5Wx2dvLfe2UDsQnZkDY77cPyhM3RvVf3Hp0jvh0hpISlWGQ5F1+Vd+gbvIBXUZbOeczSiME75YKcX1Dd93FALTwmU4sGxCL2ufJbjY55scoKLniWSrhuGNgN8JieOVN7jMcbWJqJKpypX+q6TRAvELxCZcFiNPuK/ED3go5FJihM482PPC1EmAoeChZv4hRZmdeFXekB9iBUxzMIYndhJCCQYMXb/l1PU++6qooKkZeRKHOGfm1k+MIEilkR5XwlsrxQIPC9jK7MOUtiCtsXOUQrHjqSiQXLKRSTC57e0LhMb1iW0jDlS1kbLcp8HkbsYYVs7GqV8Cic8aRurmKY0EViUMcj58TWzfWO9s7g5XN4wSxecx4/cCbyc7/t0QubocxDnkASOmOL8JZnuVw10YlJDdPxG60AYJLMwuivFtJ2bEwnjkct3R7rgeN9pBOCzcayes80Z3OWy6rk7D8/tOS1G3G9TVymXMgSYxYlYd4YhHIbJqXszufro0bvlJ/k/EnO/xE5t2U8kEmyLFktwtYuHVd/P8XUNzyMbeq7ugGbNh3HawwXFs4yIbIlXTB+s5Cp36gdrauOeoN+CxZlScILoB4Fbb9leREm0J4klGwsFnwlM7oe9rEd6AFxIOHUm8iUtkMNxzTJGHunyCTvp2RMPXwuIYGnX2LP1016Ruxxm+2S70ywfMlTXggeUcGXjD5wcWr7hm4C+4EamL6f6nZAPsHjxHMsKusIKHYd46Idcp6HECUu86puWjAgXiyHq3bU4R4kj9uTfzT9XyrcO7WVZj+mewBGOwDTOwBzrDQg13s2luUxyx9tTW1H7rYftfZjr/14/GTGJMtWdJnFtSI5jtueySpMmBDts+zqZgdYQ4EW+ENL2qoFoGNAvoKJnUVTH9MrEoB4uK5JjIqIp6hmQ+AAN3TgiroTLQFtX7JU0LxMqoOuYGDlRyCuZ+lmRaorWG9c6L61ZTXZqQmqqSVDqphYe0JzMG34GlwsQq1/IqEqfOlrYdxjcy3UjmcjlY2GQ8bmqtbvDWJtPjrRRoPBMRvFQ6YNRlGPDWaaejzos5N5PB/uhK8di87DJU/qUjY72A9snv7uqN/rau3TD4dP3tuaVvbIf2hw5Wztj2r9i09wNo0/fOpib916F1fHnHpTuzq2PgaFsqGdYzKZYA+0gzScsxbE29aMW2oGWvsBtPaB6/cbPT3aPNX30hdcPz9X3FVWeTbniRxntVUoTacbi4eJWrrc+IYMrudMiInppVqf8e1qqZNrt97+1sx11JTxfyThB8i3EiV8OaPsjgu6KosFhXsEGD1MPWJJUouftoue8xQEvoIXKwYtqrB0JdtYiSYs0zrqzqqbsGr0vgS9HShPhTxzLQXeLeLJzGpnMOw2az7AnOAEoKp3aGNHKHBcpAfojdZ/29WGyMCmeQqx+x+Q5VxiC+h4is69mt3o96nlojHx9TNwnVM09j4i+HKOkWES6wwRH21oMPbIJYzryfvZKxvbYab2hKE9Z2bPGdlzJvacgX3XvK53in9sWg3DaphVw6gaJnX8KOrTxvQiU3o9Q/r3ZvQCI/qBJnSQAR1iPkrxhS8r6/mzXK4oXOazL0wqANzrC/YYtcxu2Vo2lmUiOPxJqxgDh3oL/k+8THkQpu8ndiAuDbBP157jWK7uER9uyx42HNsPvKlR3a83+bdVbgrZn/9gH5WueX10f/Q3nFBbuN0SAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_CAMERA_PROFILE_V01.json",
              new PayloadSpec(
                    12975,
                    "f0b3ba7a00fd64eaf841d4b36d780901839b3d819ad5e63b0d55ba662d58346e",
                    "H4sIAAAAAAACA+2a3W+jRhDA3/NXIJ6uUuuAP88n3QPF6wQVg4U5J211Wm1gnWyLgdvFvqSn+987gG2C8SVOa7+tZWGxH7M7M/tblhl/u1AUlayyh4Sz7En9oHyDAihaJOvdDdwGSbxgIY0DCqXqBI2sTxP1521tyESaCJaxJM6rDdNEUx+N8K/uJ2eERlXDOMkKAX1NWVOesYBESkjvOaVCYUKBaiXlyRJahQoRCokVmNY9i6EZfaTBKiN3EVVgMiIjcVbJFcmKl1P7siIRWzDoHyTLlHAmkjiX+RcN8ukpKY1DFt9XcpckCx5o+Mua0a/KkhKx4nRJQXgh+3s5hMqpSKJVLgGTOMQpe6QRJiIFqT8207V1df26kdCtYfpNE+mt/uW77mXnp496q31IU4PTmCidtvbY1jQFbkLKKb8Ey4BdlVydNOEZ2DBUuh86Sj58RJ42al1sVFMDsqSc4MpC+I4+kDVLeD7GFHmzKTJ9a47wHHm+ZRo2HrtzPLZuN35Vg4gIwQK8HbEmwEOwADxsu1dFV5jtLcwWTz00Q46PTbggD4zQve3gG8u/xjpuY9+wbTyFEWxsup6Xj+865WAbLXCQcA7zpWHlBL3V2fsUPRaE4yBiKbTotFtaWcZoFIKMOOMkyES16l+0xs7LJE0jWLp3LCqRUU3bmM0sE7uedWU5hl25q0nWAbpeJ+xNlJ2TtPPS9oy4N1D3GnlvoO8IAk9I4ZbEmtp7mjS20AVhERitRtnYsAAV253VG0bRHQn+rrV0XAcBwB6eGM7I8F3vd0AZ2aP9DQZzugBFYBI5HX9WLrly7RFysIfGwK1joq0mn3cCVjHLvaOGFHYGTsNK9JpEK3rEtlLbeV/aXiSRkkhJ5CmIPOFzukbvC89rCa+EV8J7NLwClhzhTXSbx94agM+OvxI4CZwE7mjg8t8nnF8FXCMqBKaPOTgsa1KYv1rWuMup+QdeMEmE90Ipkj5Jn6Tv9bNqsdqapA16LX3wHr7DzmDYHQ5r1EXJfb5W5SFTUiepO+khs3+QM/mUk7xJ3s7wlHvfa3X7utbrDfsDvT3U9IP4Vb6X6En0JHqnCYZW4sBulV3BgFthB2EUAY3pLk0hgZRASiDPCqTeHRwEcpmATWP8FYwiAljAcR63IbGQ6XyJp8TzDMnD3xCa1vP4MBt843r2CI+sCXJmluvMwDfTvPwasPrDdXxoOrfQTT1fGFOZr5CASkDPna/QWpre67d7Nfh+9K9GyZ/kT/L332On7Rpl2+UpI6aSMknZySKmfW2bgd/9t72RndjPHRatGjlD8FCtoiGmEZytNa8FZUsdd6+tZQzpc619I26016d8zS37HPlq+z9P5MVQz0/i29NCUbHHC6zispgnCxZRzMJiAYMbDbzdwUxjgjwDTz13bNkIzzVdrfWBvURsENrV7W2ThXu/X/wL/xoraa8yAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_DOOR_PRESENTATION_PROFILE_V01.json",
              new PayloadSpec(
                    13372,
                    "b9e053712f419a05d3f7a83b40e61134eda3b297ffa69557cc9ba04656a005ac",
                    "H4sIAAAAAAACA+2b3W/aSBDA3/NXrHi9lkKja9PjaWMvYNV4LduE0qoaOXgJ1hkb2SZNVfV/v9l1+DBfTdrqjpM2L4A9+/2bnZmdzbcLQhphspiFMFmW2bKEWZhGSZzeNf4iDcsx2QdowbXlUG8MxjDgw6DxQpVZlrMsj8uvKPcNH+CjSZZO40ikEyHL9q1eH4Kxy2DATGs4gMAaWE5PlUbhKC4WWRGXcZZKaWoYzA2YCdd8iI2aK7E0K1VtvVkc5SHJvqQFKWeCDKjbJlGW5aT8uhDkNi6LDmk3L1skTON5KKslxUKICH9HBHtW5uFEPcUvaTHN8nlBcjEP45Tch0kchSXK5gIlizJfVqJ5iE1hCzglWA3B4d7FaZgQ8SBwssLbRBAlH6blqr9Ftsyr8VPDbA4dlxrvmdlkHxjpDh1ot1otMIw3l9UAZvHd7CX2nUTYcCTIH5s2puFEvNyMpd6zBjb2XS3DJMkKEcF6ULJlg9k2GMwJmAcu9X3aY+Bwb0DtaukmWZLEBVYDZTx/XOkut20+ggG/wTUCm9EuUMcE0/Lptc2AO/YYaADdoY1fuMucDmGOemUN5PrSgOGLUZ85YNjcx0o6xGM+C9RPXNdKulrXxjQWSQSrVSk2CB0jsXotBRaLJJ6Et3FSodcwbByhZQD3rB5Saj8uxEFCn03pM0it0VrNK4kLgk/IIs/mmcQrLCRG4gHH/BSYdoDyA+oFzYHV3XD/CmsRaVkh8hx45N/39Uw9b0oa0zBOlrmAWzEL7+MsV/xQy35c6m3BJLkNJ3/XJB3uMOhyDwYIGA047itdi9lbxaohQy6mIpedknx82szI756Hz+uGl2lcyi6iNiZhLqJNl3CLWIrjO+LF1nweUkmNr8b3LPA9YRrqDO+bCM2wZvjfY7iQclEBWQ4rnKEqhsM+APa+/9IhNedFuSbPcF/q+jDN0VcBNZGLXBSrgWq10GpxLlu7TwcMfD70DAbBiINvIQIgUUbKXZs6rEP8gBvvUci2THRdrtVory3TZE4d9zuRzUWZf4UonotU2oFCo65RPxPUtziKxKKc4aNWs3XZfv3n1pLNBMbWpXr19qr+6kscqULtZmu1CjX659m9QOxLCOfZMi01+Zr88yPfo5bc2+EGP6Qf0/WoEVjcUcS3t1bQx83+aYIjFJOSJut5jPkocPWu+fYHKvIQa9OgFeR8FUTK29ygNozBxw+pABznjLuNfSXZCH/YFqau63Fq9IGPHOVTmQyY2WONA9ojqxiDxwOqlOy09lQcwmOwo/VI69E5B9noSb159/qydVWDOVuIVB92aob/J7bA8LirUlvV/h5waQqg3QKXefJg9IhV2C92yCgcqWbLNCjDwODqHbxd+VkwsoI+lu85QEd0XJkceUbFvMPmYxHfZzoq0Yp23oom1arKNBxRqbUbBT6zmaHoGW/UqkuNow7WKnWhSvfxITusKfKottyeaK0yWmXOIxFX3YoIPOr4OIgBGNxG1WDe+qJEDeRCLSzIyS3rJGqSNcn/KckeG/qrJLL1ESkwOQ7F2gG4FA8yqICtbmmINcTnArFDA+uGqVDA5b6lfowRahhYnse9HZZn6FfMsiTSnoVG+exQ/sg8jqGlK2NK5lJPhptB32N+n9tmh6irnWtnQ16NqMN9H+YxLrA+jNRInwvSnw4EgQdCyhf7YeiqsYtVaFhdmj5+m+dXb1Go6k/dnjicsT6Srd7JVFedP5adflJG8EnZwBOZwN0ubGf/npxx+bVsy4lMy07vHrMr8yxSKoYaxeCayrDLthxGPcB2cHy+Dy15oNfuEDT4q8CMqyM48B1adftE0mZ9Lq7kjpyH/8QZ5G84f/zFs8dqQuvnjSfPeH7ufOcJZzuPPcmzaaziYGUUPIyVYWWLVNjhyv85cCoi5PJ2LZysm1a7USt+L/LiUd/X7/aOip4QoquC+6H58ZBIFTgcCv3QBa3KHnI9f8Lkq8q2TP2ni0Pb687Wur2tfr74fvEPvQ8oBzw0AAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_EXTERIOR_PROFILE_V01.json",
              new PayloadSpec(
                    1411,
                    "825813acbc5e454f8ecb7eda7f1efb2a0ea1ab5503f5b9f0481c986284bdd8b8",
                    "H4sIAAAAAAACA3VUTXObMBC951cwOWfq9tqbimVHE4GokN26nY5GgbWjGpArsBM3k//eBYztMNOTYPX27dfTvt4Ewa3ZN0/O2+ao68Y0+/r2c3CbioUMqU7DexoRzUX4QKd6RiLGVzphXCgt6dcFk3R6e9dy5OaoK7t5alrnkMQiZiHh+puQfKoVi5CKchqqVJ+YyULdC8l+IC39rqhkQupUEUV7vrWxxd6DfoQnc7DOt7QzwrgOuUjRZxEr/BkllAq+pOk5syFUh2I0HZiL4tFk23fUmC/iMAUSKrak55R6lw24Ehp/7JEyIrzL+0SvRCK4mK+0iPmqdyjaTthqc9XJRIoZ47QD6VhoIr8wJYlcYSlMrTRn83vsDqagWKx6mtLstM21O4D3NgeNmbtnyJEVi6ihw+xMAU0DV5FOTZF0zlIlV6NB7TzUUOGcrat06fLOM+QkTVmI0dmcxYQPULe2BWAKLYZIGhM9IM8zG+pafvz03guTrjFG63q+8/Bnbz3kunK+NIX9i59rC0Xeau4nIhDDXdYlx/LOBy2R2c1MaYvjxSRh8w5Cq4P1riqxsjFUwUuDShqbk75vY3O6PY5N/DTMsZ2+NOBRP8qWkPRF4yXe/epqrU25K3oNvPYOmSuc1403Vb3G+gfdDXyZK9vhDE27vkJujNVaEzGoo9WH3aFE6kEPaHzrQ0MBWTfgLYxFi0+ZKCbiTh940HjJpIgjGitN4rOo28fUfbAp3jB1fj719ni9Hx5WF71dy6x2e5+B9rAGD1UGVwPuhTRI7bQihmjxEsMJVC1q5sPvGltxd+2FagvpdCHRLyLJEPr/XvBisibA5baxlSmCiM0mLJ5NwvaM5pOUqkkoeOAhcz6v8axdcYA8eDwGF4kGO1wXZgOX2T7bIgdf4bB0OzVX2+Y0tWEn0CjhuMy6ls5pTCVR7WMh4QOZ00uvbt5u/gGySQCDgwUAAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_FIXTURE_PROFILE_V01.json",
              new PayloadSpec(
                    8026,
                    "0b6e94952b488fd88f202132deb7d99aace032bd90fa91c4beaa2a7e0a9446d0",
                    "H4sIAAAAAAACA+2ZS4+cOBCA7/MrLK672jxOq83JoU2PFTd0eIwmG60sD5gea93AGtPKJJr/vgU0/ZjMI1E0nRx8A2xXlas+inLx5QwhT3T2ujbK3nh/oS/wAB7ldVWqQla5hGfeOZ2fe7+PI4Vqm7pVVtVVP4R9nyxTMuPkEvvpNKmq7bBQVa0VIAQ1WuRyLSuLVIuq2qyFVp9lgdaiQYWw4g0qxVrpG9QY2cI00ctHoipQqevavMil0qpaIWGtyK8HQcJIZORKtdbcINNp2U7a27ozo+FJiuP0jwUNQIywB1b8hgqZm5vGgg3jJBoGaF0XqlTStDBegQkbidRarCQqFKxqwaR+ZFVr8AzoLqUZPARab3vV3pXS+qoWpuAgaTAgoJdpFhMekzlN0vgDXLzPaExmg60eKNMFB2dbI3Lb7v3/laTxeR+sptEqFzBhDJjnM5wk1OdRTOc0xGzrhXvj+nhsvzm+RzHemYqMaK00SP7XqY3QvQJw0loABGij2k5o8GM5OM0qoQ9lPWfEvK2a251fHnGAVwqlOyP5lbwWG1WbIYiYMu6zKNmGbTsRti3yf49mhlFIeBDFfIHDGU4jCHhACTtYNu6U7+DpY/5x74jn2/4/OxO6StneWBCo4SUq9sZB1LonsD07cCXg+8n2zhrfXT69jQ5Xh+tJccUxCTGfyJrgDfCCsg97hi9evjrGV1UQf8i7oNelWcft6bkd9kFDTsILGkfhgoQpZjzxoyU5JlWr1bWF+oeXHbjD9HeHDnHUOmpPR+0M0ikOfcIZTXkWMpIkAMCSUR/ukyiLYShgeH6MMLA21fWOWEfsSYml4ZZYgKrPsSmNQr5kWcLvFrrHzDZqU1tHq6P1Vzx8TaD07YMNWOESq0P1pyVWnzDGYS88yd4O10EcLXgYxQvM6N+AxRL77/CcvEHbUxlOU+yf9xXvOPX+BNzmwIej2lH9cxNwCBXDBeFLekkYn1GgNoEKInnx6vWfPIXbZCp7Ex+zO0e31oorLbka2rytNV3uSmDH9MmZjkmWkMOEDGn7HLZF71QV1oiqbUS/E9fHdZCeupyYkUv+kr8FoGAPfpZGWbrlc/eT7eGfDt/RBx4k3dP/feqH3RONuG/vjQzSjnsi33NMHZZPx9OnjL7/pPAcxduoztSlGj55D8dkGUcBZWQfi2nRgX27sakK/OEP8yjtoQ/yYzlyWHknNz52ULs9+x8b0awsWh8AAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_LIGHTING_PROFILE_V01.json",
              new PayloadSpec(
                    17161,
                    "571c18df9011bc701a2f3442fc59f7ce3eb2a7fcf808e9caecc9a7578ca15b36",
                    "H4sIAAAAAAACA+2c3W/bNhDA3/tXEHpd48Zxg67LE2PTjgBZcvWRpR0KgpZoh6gsGZScJSjyv+9IWbIVO9/DOiDMg5yIxyN5vJ+OPMr5+Q4hiy2mgmclTcX8sqSLPOGp9QeybDckvu359BvxPYrHpzZxQzpxogAu+CvxaZ8oETKgjj06C63328rkfApK/oJbCB12Dt/v/AKf36samViwkieUL0RRiCtO+XXMl6XIs0KpWEutystcivIGbv3UOqw4z2Yi4VnMVXfPoA/UxwPbpmMysKMx9UenlHyJ7HPsELdPrKppKxHFMi+E0q/q4X6fTEIYxKkXuQMyqMWyvNR6Qbxk0MaHlF/xFE35JbsSuUSiQEW+kjE/SLiEXicniF+zuERLLg9ElvBr5Hr+GDsdZxSiOE+hjuQLttRXkRWIZVBjmYpYlCgRsxmXYDjBUjRny7oXVRO6n1DKfA6KZVSKtEAiK6Fh0Lo2uTIq+g0tU3bDJdKTibrHhx96R4dIV0arTJQFiGz1q9s7qMZVlHIVlyvJLWj4Vps85mlKJZ+DoehUKn0ZLwo6EzxN1MxYrucSOvG9c+LSIThKEGI/pGN7eIJGjneKHdr4EEgNbaeaAytOGUx0DLr1mGNOC16WIptrrXfcTXuadjDqehuFfxIcnkHJ0Bup+xMPSiqxoGqknjeaMPlDd7zx7LvuC1aioUfBUBT7xMU0cu2QDrHjeMMh/RJhN7S/gRzIdHvUIefEWTcyY3Kjv24RmjjqHFflylYUHLWU4BrFxnf3M1cVquKl8gs2FWnl8VbfwUFg96nn2yPbxc7aP/aC8Qo4ngHI/weSXwiK+rltpuKlNgc3EilopLXdVPUhth3ad7xgy+IgmKZTFv9oSWoMFX9j7A5w6Plf6dAmzla1yjgb3orm0ayL/2uLfW86pqpp/+HwTJA82XT5iqUr/qIw9G5rUu6EI8OX4cvw1eJr081mcbbvj1pzG66HV26GNkOboa1NWxugx1bYhiBDkCGovR58waazzdxDm08DnAHOANcG7vX5mBZ/9+dlDHwGvjcJn/q8oVoJXFPFRD3re3j8V7KXLSTvy2IaIA2QBsjHgDzqHLdpyucUOm9AMiAZkJ4D0sfOx89H3d8/7eJkVoiGI7M9eyAfokbXbMUi1yFBQMnFxLH7sBQc44nKkoSE4n4Ixg1JsL1ds3ZwA1+VpYlfhjsTv54Tv7qdz8e97lE7fKnQJTMYIkvYNOU018djLDVZR4OXCWv3h7WATLCvYtY6iU9dL6Q7OLRQy7jJYxi+DF8vDl/dTzu7ryyXCwhW1WuKpY5gunUTtgxWbxarImYQtvYQ1Guxs2QprPE41f0DN6o81FBjqDGLvbs5jFpjc0RFg9CP+mHkkxOkbOpF4SQK28dZAR4TVWFgByEGY68Pt04QucD9kNrgyRfUJyr/oa62u0mKtFeO1aDXUU7l7iVLxKqgTI27ip+GXEOuWUY+YRkJrd7PVpVZNHQZugxdL9ukHbfpKlZyxmB4sxUYR1bxy7yDb6gyq82nvoNf4fc3Z+UlhCl1/DXLJa37axAyCL1VhKZ5nnKW7RIEAy54BVHzZfE9bz0173M0As03sF9/aN3o3Dmsro/htMRTjt+eeNag9d17xlBnTyupB7Km3Z4W2Z8c+hU74ao7T9oBg2vtSj+wpgd3rORlPhNgBJHoZ4F+S7W2r35H3HZHjfHPD7tWq9YVl8XaPE3ZY+ue9X+NePThXrny7bt/APLcGM4JQwAA"
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_MAP_PRESENTATION_PROFILE_V01.json",
              new PayloadSpec(
                    2163,
                    "a7c845e4fe8bddb8ac2fd57a138f913dd516fa8cc8e2d502ae0d9997cad8a1c7",
                    "H4sIAAAAAAACA52VTW/jNhCG7/kVgc5BwW9SvQleJRXg2IGtLFoUhTDkDLMuZCuQ5G2Dxf730kmcbbFqWvsgQaPhO5yHMyS/XFxeZlvYIYxd/9T0NHTtftx0u+zHy1+TL3mHRxg30GZXL2aALfVwtPafj1+P0NI4UjP2sEuSnnbh6ehrNw+fxs3u4WjDbrOFkbAZ9n2EQMPRETd/jvv+m41d1w9Z+v7t8CN7TC7ajXBIsNl2SCnLbDYv1utq1ixX1U21KObZ69AublpqNngYU6zKRdEcR94Wd83dqlyXi7qoq+UiGcvral42Hxn/p/oz9cPLYmRvvqHb94GaAeJh+rHf08vvvX9VDW9r9+X5/czV0i4t3Pe5FIvqtqjLD836fnVdzMq/5/LD70Oa++oY5D2k98J8izB8AqHNQR0iMudF1EZE6Y1SUQNLds4iMw6tjd4La7WTQXnLNQahmDPJDZFTyLPnkF+v/i/mrLgtV8WZcN+Lp5Ai89KDBcYiGkUQneKovDRoHcsZdzL3Eh3PATUZ6Rlq7cEYgYlSGToV6cNyufrXNjqB7t04U6BeQHBAlg6YQQfrFQ/agXLBolARlGWpaMhRmJCDQIxJAgacIRmdOxX0uvq5vl+d25kT6iko5g3lKtfCK+cipkcwwaVASiR5DumUYFJ4PHRgzlNTEoAASwxypQyyU6Hm1c1PdbW4OZNqSj6FpS0P3GHaV5z7YBmHtN+UEjHoPNpAklJpbAzRMUd5AAqpYlZbF4Dr1LunYt0V87Kuy6ZeFYv13cE3++VMxP8KNYVrjESGznrPGZMEOpUrdWOwAa0Gx6KPCh0EHoJhkZgDjcBMwjfGWnlyFVNedVXMzyScUE/ut3RWcmmjFECAygYjOAOnQq4l08673AtjolAicB5sDobZ1KvgWTqAPOlToeryZcfcfzyTazrAJBoDRAGYByvSgQFSoY0arTSRUAtrguOpSkiGgfJaB200+iBSS8sg9PEaeLugx+6xa7uHp2a7f72loW27P+iQZIR2oIuvF38BMM+kWXMIAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_OBJECT_PRESENTATION_PROFILE_V01.json",
              new PayloadSpec(
                    1599,
                    "9a92b6925526563711fed268a7c4b3130fa4e7df299aa54a76da0f0cb2c8537f",
                    "H4sIAAAAAAACA7VUwY7TMBC971dEPQMLnBBISN7EXYxcO9hO2QUhy9u6iyGNI8ctlNX+O+OkabcgEBdOScaT98Zv3szdWZZNzCZ+9sHFne6iiZtu8jKboDzHpcKFvuAVK+ApeSVyrAW+JFKJa10IMsds8igB3Li6vvEmLNOfhwyB31VE4GLIWfi6dp3zTcphXMwQJR+OuAWRJZdEEc5eZQXOuUAKCPScyApRXXAsNeNKk1lJr3XOKSUFFgP0yrh6E6y+sZ/N1vmQGKaIUJ1TLoHiPVFvNL4qKcmJ0hUTWHI6hwN+8RbnSpcQwEyhRD4iwoXM4usJJOMM6ykXGuV9afvKB5DhP7e0TUxCBtv5ehP31218WJva/bDLDPfnhV25xqVjssx8yDq/CQubrWoTsxEje/w6s9/NImZb121MnQV767oYdvCy8KD1wNhEGyAJoH4hfagxniGmSP5Q5V5NWQqisEZliZFALMcDaGtqG6M96WaJKFaQS4pfGtu6rY9/aXzrOxf/2Pecc1EQhgC5pJUcw3MsoF5oPJ9OJd6r28IFQRvTX3btl32BOUVSwtW4IJeAQ8dUv3K11a63JBKYIX3I/L3r8MGnhALv02enAFsbRtMezjqzbmvX3ELwDr4Hc/ugYzBNt4Jej27p0/vjdar96P7jEZBAA1O05ISpMbx27dq0aRLBip2F4P1AvYDWnIjNhjkpyRWmUpdY6GfPXxz1qxhREsQ5+n+vsITTfbsH94F9VjbYZmET7cehDtR1NnbnCOLmPK8N3GHBg7t1janPywf9OBeDO52F7BO5p+RKVQImB80IvT4uEJDzyZcOFHn0L1S+3dR/IAIHz8Y98Z/QT7zyOwdQfBqUjOamd90wwqlRM1SmmaF4jml6OexRWHGFJkyqNHd6mIK9e3sjtSY1Y3fSbAVDKstUGGxCWMtXh1mDcdbi8kK/wZWAXJIPSN98qJfaNVsoyIedNkkG3VkAN+NQvueCFodVwFJRsNkVB74xKPoFrQiDubkAYsIu5eTs/uwnDbfEej8GAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_PALETTE_TRANSPARENCY_PROFILE_V01.json",
              new PayloadSpec(
                    9126,
                    "663d0d87bb1003ea590f470c7cd75a80fbf4d8ac1cc60fe08a5da06cf8667730",
                    "H4sIAAAAAAACA+2a32+jOBDH3/tXWHm91R6bX0dvn1ziJEgscIRcW62qkQOmsY5Czphqq1X/9zOQX9wmUU89TvfgvIUZZr4ef8Bj4PsVQj2abtYUJCskyLVgxTpP496vyPg4+lCbM/5EJYuhKEVCIwZS0KzYUMGy6AVEmbJCefducUgCmDqeF4Dn49+WBBZWQIgLCx9b5DOy5njxBW6x44DtTsgdGGAtQ28Z9po0pVzngssXFey7OqAORXmW8FilYVWCuT2b167KEvNikxdc8jyrTNiyiB+SCZA7bIU7pyyX9YkxE/yZxch3Z6geK+IFemQZE9WwUCLyJ1TkpYgY4lnMvn1AGXtmAgWzG1TwJ57SWtY2auNZxfWx89HyHLR6UbVDPyGl/pFnNG2iqMiqQio3Ez8XkkoeoePCoapwPRXytR79Kq18DzXelfXrQ22OSpmX8nC0kTJRtd7Jmtp34TIgagLwvgC3JIRD1atkTbQ4z8WZWdzNzI3t4uC+NUEJZ2kMak7UmZEsDtN0hp/GWtk3m5RHdMXTZnZ7loMXC9sCL7BnKo+z1XsSgssgvBmG7oDoBIrq97qvyoXh9xLK01IwWLE1fea5qDym2HbAcrwFmRw7pumKRn+0PF3PVcioK/YLdic49NSUT23iHJ3WjAwES1gl8Qi/2vzvDfdhn7LMuKzEFRFVlT5IeaZpyZob09VRgd54g9I4ahzfhWPMIlVpFv8I5HvWvhbJ51YBza5mtyN2vz60CPxbo6HB0+B1Bd5BwFEfe66XPdPP1klbAJ/vbTXLmuWuGoDT26YWmAn/JqvCaDY1m/87Nks1XqVmrVd+TeR/ufKTO9+xLTuEhbcMLDWYpePcKK7mIXiuc396id/QlEnJYM2oEge1eE2sJrar503mSfqqAkk1LVCwlEVbGDSDmsGu1vFt2t5JGos17Y/GmkBNYIcEsj6Nro1BMhiZhtEfsnhER8bKGBjj8S/mmI768dAcjcykTwf9cWxem+PrgWkM1DnD4Xj4ibbRLXIhefYIjVb4s2SlfuKpMe4e4+0T+r5hGJ9Rsx2C/nCk/rgezIhLAoUXdvw5hhuHuJM2tgcNEva9QKVXU6up7eyVZ4Pg/nOBiw+TLr7E/3Gnv/2Y4A1bsebrgTPbL7NlPNkd71uYluu+dXn/+tLEFXnC00pCfWkExMWwu/yUABKGBMIAuwu/sln34Afe1HYI/G58akdQF0CxVb63XVy1/vmtpY556ZZiXL1e/QX5rww3piMAAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_SPATIAL_PROFILE_V01.json",
              new PayloadSpec(
                    28377,
                    "4791c8d97f8ed231778b9ba9755e0eed03641b5e6839c1c88879cbe8c2ed8e9f",
                    "H4sIAAAAAAACA+2dW2/iOBSA3/srLF53S4G2lHaeshDaSJQgoKsdrUaWSQyxGhLWTnrRaP772kmcSwOl0213peX0oUS+nmMff3F8HOf7EUINEkdeyFn03LhC32WADHKo72MSuNijbOVFeYSKCoMlc2ngUBnauLGubxq/6jiXiU0oWMTCQEUa/b45mZsDbP5h9OdFsiCMksztVuuk3ekhVVsRK8KYp4XP5sZ03ry1hmjFmYt+QWmANR4ily5J7EcyK/NZsEKpnEiW2EjK+ZEW13DDkGOXbiJvtw635sC6u92vxW/23XhgDup68DiI2JoiwXwvjGkU0ZPI41R4oe8iJ1xvCGciDBCna8ICIX//ihmn7jadI48FyPGJEMxBSnq0JA5FizAOXOqiKERnyOA0ICgOWCSq2m588kw5dkLfl+rxT1SZPhEnQtJqViwgPnLIRsS+bAGPbChiAsl0SFYWKpmlQknHIZdEZJvOWrlEbiFlQEsmu5aHQhw7HnXut2pJn+kn2WX3dbPUWh/rfl+HD3RNg0h2rJRCRDx2VFVXshX4OmmdNeVE22hXm+hRplLVSFvN1mm7c15E5EOw1bzoVWJyIytnLqIfmZsEtrPAJaMyqZQw4rLzRDHatw8Sstn4zCELOcASNDT6I2M2s/rYnlrX1tgYFW1TJ8geiuzrsZ/otf1E+TiqlKxwd8PtH24/NeQ+ljQfQZuXrbCbOp/ZFP+cQO+j0A7tqzT6LPvu7jfvD6KTJlRF3Rcq1e4OS8L8mFO8oB55YKEyhcbQsEa4P7Jn1YS+vyDOfSXl2B6beGhP8a0xHhhze/oVDy1zNHjJYMzpknIlhGLYn0VXXNujgTnGU3NoTs1x39SafMsLUFasqlK/zzixafnfp0Jg+qRwJ6PzxA/Ej2lB5Pq8oj45AmYCM4GZwExgZjpXrTOzPmcFeAI8AZ4AT4BnacJZB6d+mgdcAi4Bl4BLwKXGZfsFLpe+GvbUpw8k6ztgJjATmAnM/F8zUzjEJ3z/bDLFYxTijAiwjAmYBEwCJmFq+bZlzBWXYssiclGAnEBOICeQ81AnmMedl1NMFkRU7TGSLYY5CVaASEAkIBIQebCIbDerc0jdmNk8dKPMXLU9YBIwCZgETB4qJju9HTv9YZESAAmABEDCIuW2Rcqzbu/ifBs5gZpATaAmUBOouY2aF93zbmcrNzlxWSyAm8BN4CZwE7hZ4WanQkxOmKAulh0fLWUT4sT3w/K3I3FEFj7FRA2btAqgKlAVqApUBaqWqFrU0CravN0prtNzP9K/04vi+ryUvltKf1FK37vQQr6N3HLEOveBEhjgDfAGeAO8Dw7eLpVGXzmiq07qbonUp6Xryx3Ubpeue8X12dl2mp+Xyu+Wyu9e7qB8qfxeqfzLUvkSVG+6FTyG3MXSbsMYFo+B+EB8IP4BE7/RempF8s/zvC+6TZi0iyeUhOSz5SxQJa0eWCgiuvkUV1y4kZ1IRTo/z8ec7FAS/BtoPe3kpvdFIoMSLlA6BjtnScwj8+XoT9pmIcG6kmPRJwskgST7aYex2lKnuTlLESO4czJJ9Mp+mh5KL/qZmuLqajY3JxNrfI1vTKnV/O3GWj0k8j+2VHtijpXe0kwNPBkZX80pvvm4Nbuqm6OcW20+TC0ItiDC7R5u93C7P+yd2q1XSZnv3H6gPJJwTLdwAzWBmkBNoOYBnzHRqr8p/Uj8eyw2lLrpcROSalwdyQO0BFoCLYGWh0rLzos5puSkXzhdgY5AR6Aj0PHgn8Dz7+PUD3TU37nZfZZZ+WM5207sSQ6tSGK3HVbRbqY5d7+nLU0gSbHtFcXshZxyfDku3XZejs23m7eanTSch0vmU8zcxCqTNWGN/tnEmFvGCE+m9tAamfj3VrtRyfRAucjsOY97zy7NtFczj7Tei6Q92noPkvZY671H2iOd7Dn69nrdr+8zSqvPnODawa6d67kYmdNbO9S1M12LpZ3o2oGunee5mFl+7TDXzvLUUb5d/qpz/D3eoaTYqldILdEnwa8uzetPOb15VSp/MEuyvfJA1slKrs1FdJWPNMKOR0Sp/0TM1a0KqynHcavZvjzPv1xVpK6LFi6XQkbrfj6uZREbKZRMWJ7S1O5IuG/fToypNbMVbfr2eDaf3vXnlj1uHP04+htPq1692W4AAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Profiles/ARENA_CLASSIC_TEXTURE_UV_PROFILE_V01.json",
              new PayloadSpec(
                    11493,
                    "b0add2ad9c727d1a34d7f5d736fed5276c81e08de60a4b55c565dbc218d3c259",
                    "H4sIAAAAAAACA+2aS2/jNhCA7/kVgq9tF0mBokVzUiTaJlYWXYlOExTFgJHomKgsCZTsZLHwf9+hJMe28mi2jbN7oA+yLc7wNR9HnKE+nzjOQKzqRaFV/Wnwu/MZb+CtpMjnKpV5IvHeYExH48GPbUmqqrKoVK2K3BS5nkemnPhwwWahT/ytWF7UjepS1MlCpj+tlbxztCylqJ2kWOV1hf+WQuWOcBarpcidVM3nUsu8ViJzbgWqd1VVxUq3/Yi5G3EUXMq8wvYr5wdHJIksa5k6uajVWjq1vK9XWjpYo5rLqjYySSaqSiXOuriXmTMXiawGWPXG1D9IpMpUfgtt3yoopYZEZhm2d/bhtBUplqWWVdUNOWQhGbQFuijLRnmVYZ1YFrk0puEI3NCHOKC++e0zFsXgRWwKf1I+hhFhE8Kj63OH8THBol2FaVFoWK1hWaTNgEOX00sCw1kQwDByJ/gzYiGHC9f7iGowoVHEIjCtkqaF2AhM0Bics0lb51zJLAU0aK1FUld7Nn5+5K2EQaMsM5WIG5Rs8Bh4gRvH1AMW0REN3aAz0pMUvUzSV9D0xkQdlSrz2TxMygujH8yFyrBSuJELsVaFNhJDlwbgBSzeGzsKZtmNSP45kDTQwBCNP0HWXM6iaxhSEuyptSNE8zaTkDSA/rWbgLcf9t8PTa9yVZtOVonIhN51aS2ylWxX1sneRPVWmKXP0vcW9KUSxbVMH/PX+vBDBPu+3FJoKTwyhf99t3CAbm/XYMG14B7bff6/fekBvXOV1VKj57XoWnSPj+6U0ZD3CWyasy7UcvgtXShFi1+dgjfjbNYnNDOPeBuoW1C/caA+12IpQdRYtw2ULIPvF66DyxEmuAgI8c8dfISTEYk6x4mQER4fesylKpeiCegtoZbQ4xPq09hFOP0+hVoX2maVLIrvnNuEWRiQOIaYzSKPgE9iL6JTHAuQq2lAPdrbYLbdgq5bsOu7RdYie3xkmyc4RGREY459j8gfMxr1nSnyhOYTBg/rTi2b78XmhA7hCogbc7g2/pSPcf85cUcEOJvClMW0CeRnIeXXKMFCIJcEB4kXTj0Xo3vXI+fOMGA4BybT7xEamEx/yCI+htn03Ik58z4CCRFUgvH/BdZ2GZs5u6C+T8LDZXCHkwx3hc5SWEh1u6ibfMDWc7ec2ZVhV8YbrQzz/QnMtcIret0K5L0hCosfLZbTD7/+dvbzL8/xeqfSemFxtbh+J7j2s1t3WpT2CMAC+T47iz1CzAl+Bd05VAXY1rLd5zb51qqjbjLdt16tMplCtdJtB8zrBGRKXP5ggZPtddO9B7g7Z+1Owbr7/dOvfz2baPWeO5PYvjb5VK74dZm8Rv0gg7fLr3Rl/bzKa6PeRv2laPfZWKTRfCoG+R52iE3nSl2gkSWotBlHREIXts6Kkys+i4waTCM2pAGBy9OzQ7211Nt3XB/KXrnb7B78fZUXHvhbSh773K9dDS+uhM3J5uQLQxUbt+UsAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_ANIMATION_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    1309,
                    "4ce8740937995aa22df402469432ceadb235b0f28967b4557260efc96eef612e",
                    "H4sIAAAAAAACA4VU226jMBB9z1cg9rWqKEmapG8uOK21XFIg261WK8vBJrWWQGScSFHVf9+BEEi6l/KABs7M8fHMsd8GhmFmTOY7JehKvLK9LJV5Z5hzRDzqeGGMXToPI+qjwEVJGL1QFBAfJSQMzKtjcZ6vWPrrojpOIMOh8wj5mFo0CIN7L3S+kuCBhoH3Qp8fcUBd7Hgowu6RR4m0VLyC6h/waRhvzRuAtMxzWcmyoFxW27KSGuJ6EWDFTW2bVmSSiyIVNeZjlyx9mhC/XvORPDxS4uIgIclLX8LlRhQ1c79q/Qxt66r7uLGsNv7Z1WWKbQTlO8VqKbQC5UWj3Lq2ph+yJL8kN59RgiPo4XXkkC9Nzp1lXv0Xv/kEtz/Bh5/gI/MfW4SBCHUh/7wzfWj34bAPR3+wykILxVL9l2F65GlJXBrhBxIn0dmQcrl+1bJY003Jm9GCZQIE1kRxDBYjAWyHgEFdqEOBc+aIvCy3XZUXhoseKpVcy4LlVImq3Km0npMotNSHOve8RX3NluVC6zqzzlkg79oJvR4GJqFp07faCd3/ln+ryr0oWGvPSgAZN04yjJMMgxXcYGkqthrgdZmDKgAzoRpjfyStXpk9vq0JLQjGNuNDkdnMHq1mlphNp0Jklj0eTridzW7t2WQyEjM+FfZklg7FZGVbo8lY3GY8m55Ra7bKBc3YRuaHdrPHlncHn54aRC8apBUrqi2rpR66vocL9LQ8G8pu30GxE2G4BuIFcjCFQ/cdzlqfuGe55O0B00zvqkaI4+BFAlfSfbgMXLg6muz3QWsyGMJaVlpd6j5Zpdc/Rz6BW+hkNvrNOh4xcy9UdTTkzeB98BuuIl1OHQUAAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_DOOR_MOVEMENT_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    2770,
                    "3afd7fbfdd9ab4182fe9c5d25db1effd71fae8c65d4d52831054f015be83ddca",
                    "H4sIAAAAAAACA91WS2/aQBC+8ysszgkySZOQ3jb2AquaXcs2EFRVI2MvsKqxkW1ooyj/veM1z4hDL0lFEcL7mN2Z+R7Irw3DaM5ClaxzCVO5CDcqy5tfjWaXMAcsR/jUbl7VQUkyDaOfJ1FccFpv5zLK8rjAxe84NYxX/YsbUZYkqlBZCrEqVlmhShzrDMJxxBgcSrpgM588ORQEdyYw7lMO3aGDQ+HikHK9xwYDajMS0F1IVR3jPZ1/myqdqVimkazur6KHAwjYAIOgz3p9eKJ9MmLCOxyJ1VKmVXWHyqtPu2Ve7Sdm66HTvrk7XjBvcWE7/7G/bKHSuQSVbsJchWmpAaIj6oE/ZoHVx0ZsVzAeHNKrtJR5GJVn4LEoD6hHbaCAp/uMQxvuYMhZ4L87v8qScHfKYZySo/6W2UZihyWEy2yNj1jOcymrZjuPrYczYb9Voe8RFnFgAp4ISMAEP3NjqZbYLxRIfKqJR5zuH29uzc4+NsvVXKVhArkssnUeIThIT6nKF00QcdtgC+FBMHEpmM+meUizUptMI7gDDQhKpXuE3fbGVY4FpeGWdGLZrSF3ifWN2i36TI3uEIEzTRMs6/7WqFIaCzVfXE9VacRYeiyNVbIujDCK5KqUsTELI3kdpmqpMTUqXadFma81SUfZy3CaSJiFS5W8YFs6uYdSrTsaiBEdIIMV9bx3otLil4ZNzTVhZEwm0PXEQGudHlG3CRMV6yIAk5Xrou7Pom6AqngSQ26jN3X029UleS7KsxXIeF4T5rqeIGgOMebYls9sCtTu0Q+y6Cca7sRJz+DjgwLhNrgI4ad56ss5T+1RBp861NJ6msCeii6x6MX5zGH2iTD/zj6HcPSLTrRTR7aSqSagffEWOzQdBPhHo4kPBH7d/8xlk3/lss45lyG+ULd7aWbyCPM/1EyNrVrwtXGusNDTYiyH+D6z3hXVJQOGHvFoj/mBN4GR2a5fPTcyL2qdtBtvjT/QvGk70goAAA=="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_DOOR_VISUAL_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    3737,
                    "50ee8eef3861f91353e994e387b82bb05e144e9a0e24e2afa416fcc812e1f13f",
                    "H4sIAAAAAAACA+1X227bRhB991cI7qth7C6Xe8kbI9M2AUoyKNlJUBSLvdpEKdIgadVBkH/vUFIkOXVjoKgLxKgg8IKdGc6ZOXOW/HI0Gh0HXVYPrVfG3+lV2bTH70bH50mWq3E+m6dnxycbo6oy2v7+xOp6WqTzWX6Tnqn041WejbPFxrr1tmldBza/wu1o9GV9hAVdl0vdl02tgl6W1echSlKk00SdzWaFmsxu0kk6Xaj5h2x6Af91uI1n1/le3enubvCx1mvHLDM+iiyNg4+cJzEhThiEUSQ14Zi6wJAO2hqktUQRZVjGPOJwYgdx+17bu6Wve7VsnB+Cr1PJ0+R8b2VKgN/o1u2MprNpul+3TVWV3YDLld1905UDxsEMEAGM76LZpg6l87VdR7rMLi73a8635co7dV/f7tAazH3MBMYRddgx4zAhODZRcAH7gOJAPKCTksSx10hyZ6mTlgknZYiF0AfRS0A65LnvzfBj9OTgenv5284rtHrpFXTUt0/c0N9Y9uWyrG/BtH6oqt1aWfe+1bZ/pkpj6HlaAI3Wpc+Gm2S8yGbTfeZVeXvXQ9RdAza0GefJfJ6NNz4ZOJ9l80UyHR/0pmnL27LWlWp91zy01quh9n3Zr9k3H6d5fppNLn5Z5/4O7R3vy1XTDzZX8IzkIlXpGRwuoZ8H0TurK/+kKvgU7auJTrnAJP5LobaZ3LfNytd6ywTIvFicZtPz0ap59NWo9489TOaorJ1/HA3pV0CNUWib5cg1TTv6A3pykEqvTeW3kwUgX4DXt7ru7nULPPy8q2o2PUs/KqTeZ9Ok+KTG14vZ9WLv81BD2RSMMLAUKnr7sHkKjFbEaeSRxDF3hgYdRw4RSTGShFL3fYAtsJ0/F447RK2GKfZIUz0MrJDYahEHp/2B/2o/gckiu0nV+XWeq/MimaRqOlOTrChmxd5+pavSbRQHytM/dGvqjMfp1QKkbW319eSfaVSRZPMfSBTjnGlipDcBIYAXbGSw50jGOHANo0mkBHACShWsC4TFMMWxDQIh4mHCfy6JIsZ6EazwBnlsAo6IjinFkfCYABGIxDqESBqsKQt4EGcWIR4i4Imz2pjXkijyBiTqQ5Ln70/n6WI7w+QZiVrMrtQmxZ9Gmn4A61+UJqs9bJs2toRKQR3FQkRCIhIwQ8jYF6UJXhaCiTWiMYkoD9QJ4UKAuebMUO/jZ6VpkIZUjQtoynkxm6hvgrPeQf4Xp/9cnGBzksZxQgIXNqIipjpyHGPGCGw5mhIfMKaEGysBItVCMsOx905wgmL6WuJE36A40bcpTvRVxClEhhn4POGgLdoHimXkmIgNKIyViMmXxIkEcCDCW8ZA1zCV2jMvuIi45pRa9tridLRtDXzw3ZZd336r3lNurUl5k82vE3hRSyZZ/kkV6QXwDAp1g/Dmk3Hl227DZnz09ehPWz/93pkOAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_FIXTURE_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    6189,
                    "0fcd983091c3e7f8c1c9f17b7f9913b777ce838f047b2485c27e026f314c1a5b",
                    "H4sIAAAAAAACA+WYbU/jSBLH38+niLi33KifH/adCQGsCwlKwhxzp5NV3V0N1oUE2QbdarXf/cqBIYHdPaQcoxWavIhsd1e5q7r61//2L58Gg4MM9fK+wSrgDTzU6+bgp8HBSVGOq+F4Oh8dV38/G02qyXR2XozLf9D9SXm1uJyNqnJenReT42IxnX09OHz0tFwGiP9+4epyMr+8uJjOFjumo6uLcTksF+R2cjSeDv9WTk4fXdSrtoNVxCqu102qV9BhW+V1E+qUcEX+uuYeNz0bjNSjpUf/pNvB4JfNPzXAqr6Frl6vqgy39fJn6rG6Xy4Pn9vbFrvqBtqbfnjBO6a0UVIIH6L2gYsUvMzeRyui81JJ8CLLkFhMWueYAFkAq7TA5AIcbP12HcSbW1x11e064SaN4+l0VhWLRTE8Gx1vu4aaErWGJj33/FoVV+V82yOul8u67YNIdXu3bus+oL7jfHo5G46qo+nl5JgyejS9qk74rt0q15SpuPF6Vp6ebdsSNvUDpupudf0cPpdOZcOUC1nFKCRKl3RIBiVEB8C0i6Bdf5sNAksRlHRcZRQqBaF33pxqCr0f8XZK+p+3h8/Xyj9d/uvZKjdwixVNJDYvzNgf9Ozq23p1/XpK61WHDcTud/JFFUalOqlGky/lbDo5H00WxbiaD6cXo+3Yl/X1TUd+n6ejmI0mBS2AYj4vh2S+GM1Kmsnjcr4oJsMdy3VTX1OVLqsG2/V9Q4XbZ7+ru77sDo6K0+J0xD+X56dbk7v6Yd1tWqeLxfS8Go5699v2NsISXybjs9XWcaEPdx5JJ/pHv8nT0zDumvUDruCpEGjYs8XncnIyyEvoBmxwt7xvB9frJQ12cEsrJmPb7Qyhg7DEp/VDEb2K5S+9k5/Ytn/XwKq9g4bq7ufnHJZUoFcVq47KSTH7Wg0vF9PLxdbmfkVJqmilUlVS/q7vH1+TvA8GRQCWrXBZgUeHPAkhVQLJ4msHHf6n6+n1zT4jihgEupA4Y0GZIJXPRjHhDBU57tg/PA91UizKL6Pq5HI8rk5mxfnOBD/Ask6POKGsdPftpjyGw9HFYndFP2DT1TRx1TrnHi99LqDqh9gbPFbzr4f/D6gAeI6ojQ8uqqw5184mjhaNlyA5t86xHHIUEDzYaAT30ihnbQKjbYz/E1TDUTkmBr8vqvqltz+ZYu6jiyJ6IRzTaChqNMkSn4VnMnAfvUSbslfEJwSvGTec0pKzF4TtN8kk1XY5WfODkWk2nS7m7wAmYbR5ySXtpd2PStzsgaVtII9U4ua7YAmT8g4BNeHE6ah0oIpkJBqYshilfAtLiNJ6y73VXDAdlAjMgTMcIveBaf+nYOmvUr8DmCgKrr31WoOO3iRmOHOJOZ4syzIZlzzazKWJpJyMc9EGIzEqaSM1uvzRwAQGE21QyscgvZdcBq118qzfjyXoRFuWTQQg7ZToASUyqUUraStKmpPaehtMZruenPsRwSTeAUyv9ZJx+2LJ7oslsYMl+12wlK2U0klU3jtJEt74zAOgZByZJrH+FpZ8kpszjo3ekh9lHZ1wPOkm6z0kcB8YS6QKWKTTnJeS9WTiHqUGFbnjGAxlx3hvg3WgZRTMUW8MWkRCWSTJGdxHwxJJPZA6Alc66WwjODByc6ijw4MnmUS4VRGEF8Agc2CSJ2eC1WCo1+62+QdY2l1Ohv9gWBqeFeXkPQQT91q+IpOyGxG1H5z8HnDaCeaJTv670InKLlG01hvI2oIyTnEUyWeRTKRt8y062ehcMBpVYowno4hwhiQY7aVCknL6yKIpQjCCyQiMZe5kpBVLp1SdWWQIBF8NWQh6SkgOSankI2TDDalGpINggo9GJwTHfKCZF1oCkjJi2UlNgUTLouOkkJLzoDztYdo6YQG9JQoHwQ0d25l/m05uRzSZH5JO76GaOKmkF6rJ8n11k2B7o2lHOInv85lJJRvQgFaoQkSuQqCL4CBKTXohsLfQlJims59ODmn3NIaEl7bKgw501hEC2Z+Lpk9Pc3XQ4HXdds237L4st29f40+K83L8tZqNTqnsKIVf2ONn3f5t7WN580+/fvov50UVLi0YAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_LIGHTING_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    1334,
                    "dfe6975417c24f9d37370883ff4797db29136e52f0a64b4d0d712bce6777056c",
                    "H4sIAAAAAAACA4VUUW+bMBB+z69AvK7a2lV72RsjJLVEICNkalZVJwNOYs3YmW2ipVX/+87AgkIjjQdkON/n7777fK8Tz/O3lItGMyjYnh650v5Xz58FJIYwTlfRFGZphstgtSIhkCSPMpJm/k2XKURBy18XqUmaRF1Ys1LpyuDPJ/z0vNf2jQFaF5xJC3pXnIPuub25uuxXzzfnfMlrarmSsKU1FycEkY0QQ9wYZmFPzb4jlC2CGOJ5DsE6f0gzkm8gi2ZRFiVhR7XLspaW+9oRq1XFxqAFx2IV1dXVaKmE4MZRqrg5KMMdvQs5+m1yyysmSwfgP5D5A2TBlBBYRFOyXkD0GIQ5qjyNHpHiIlgOqRVHau4EMz57q2nNAKVmrgFPz6OA5TWXu3dJ+AF2r1Wz2wPVTFJoJLcO/O7L7cW2QvPd3l40OXpcxiQkOazSdRZGMIuDOaRJvBn4cmmZpqX9rybCoSPDf7r6yzjYROi5yJkNDfh9HSQ5+YmrKVnlwUXTFHLjkgrQzKhGlwycvJZbZwo/wBYHZ9NCDxyj7PmHzhYf0RYD2oEflR0r9buhCPjSGU6wIxOtSPfnDaak4p0hejYHrY6obd9wWpbsYFnlsT+sbCwtBPtkLCKXnrss0ljdtIp5VFbeTgmsBSNbplvLDOBtau9+rHiodXxRr0hmNZXm4Fpenq562fngBN0l2jW8u8HPo3DbXnQDbJXzFo4Cw0Zb2sZCqeqDktgTBzMYqzlePftIBa86qZ0wjWlLC8NomWP/v6VrvBrToZYXphUUp5GB7z93M+Nt0k8NHEU7juJe16r1A0nmMAsWJHazYY6iZRv4cXvXTbIj06bz7t3kbfIXBglF9TYFAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_LIQUID_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    1702,
                    "3b5f7dff81ffa4d27d9ec4a7dba60e9a05750f68cd9264a99a9ffc49d61dd48b",
                    "H4sIAAAAAAACA3VVW3PaOBR+z6/w+HVbxjGhwL45RiTe8YXaJtlMp6MRtgzq+jaSTJt2+t/3yCI20JYHxubcv/N9hx83hmEWhJUdp3hHD+TIGm7+bZhrx/Ox60cJWuF1FOMVcn0nhhff+7j1VuY7HViWO5L9dxEZRiHSZk6zhucCfvwEr4bxo/8GA4Q1XwX+0lUtGCGLoO8GW80qIllT44JUrHxVKaFw6GAn9AIn9aIQPzspiuEVx65njpFCUIkPRBxUjEXs2cwm+ZQWNrHvdkuLLhcLSgvLnk3nuV0sP9jL+fyOLvMFtefLbErnO9u6m8/ohyIvFmd5pSTZoaK1xFWT0x4dPwJMkI+edEMrJ3XGgB0DWBrC88F/wETbGymbCtOSHvWkhNOa4K5mUoH13p4PrlnJqh2m35jEbScOOGdCkjpTSa2JPbvyK1hNSu0oWkpz8LIn1pXTnsgD5VeZpldOrJZqXgEbrPsNWhPrutpbCWsyX9ye99KUJRNqLqjRNoKpGRUKmxglKEw1ZMk2XjsuwgoanMbOE4oTx8frOApwjB7AxTzLWBcsp7pb89F7eMQXuQK08rYBfnACtPGdlzEwZ7A21cpIQvWZ2gMohnFrWafnz0NcwUlFMZCX8ovA87Dx0R4fp+Pj3R+ySlaxeq8hXQw2BTgnmfwNbMmzF+Bkg0B8Fp4BYPifbbABcXrBPV7FLzhEgMh9FI9zl2x/kFBlIKBWEEg4STwXeyHox1Oq9pLUCd0zblbNkWqqd6Vkbcl6BKzJuN6Gs33PM05F0/GMYrUayWQvVcgXp5PAW2PQSIyfUYrdRycJ/nrT7ORCsy07NlLFucj3cS+r0SgyUvbdK4oohzOTrtxyaLc+0disG16Rkn2nufFMpQuXoDJyKjLOWtlwYbRlJwySZbSV4LJvSujb4LSgvKfWmFySXUlP9wemGwHUx2+cSl+is8iOFwT6+rO0RxwlJ7VolT17HfYUbZyP27N1qMBXrC/bvmP5JY/NvjxoBoifaOlc6AK2rTqF4+RHD+YvfOyOQ93EjRECUW6UJEEe/4Iqxi6OgGqu5wFsZCd6RFwXbVIg5X20DVdopfP/vDlVgOu/hxPDLwF8Y+AJyLUTeP5Lr/ckBSY/Wbf6r+NIudD0v735efM/U/MLLKYGAAA="
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_PALETTE_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    640,
                    "6aa4348c9bdf508ed009e49e25822e92e75b2b9c07dd1350e68bae4881b530df",
                    "H4sIAAAAAAACA21SXY+bMBB8z69APF8rh6+SvrnEd0Gi5ASo6qmqrAUviVUCkXGiRqf777ckae6q1g+WvTOzs97188xx3BZ0dzAoa9zCUQ/G/ey49zzNZJKtS7F07y6krquh+fUXK1/n4gIbbAajRgr+oKvjPJ93Apqhb7XCvsFJsEofVmfBGVMkUih3tE3gMi1EUsmyWhdiKWP5Ja1ksuJ5LrLynUjvsB/10L+ZTcsLo7vbZX49/bypBqM3uodOGhyHg2lQTkVZbU+T8yPPPibr7M3kytmb4Yg9XIsfETpUDjcUcvZ0thYdaC0aB/Vmaz/UJwpsERSaf1KNW6ASpzToQbNgfuuHMWNegCqEkNXMZ1H0KY4g9FQQh2HceuB7kYoXcbTwY+aTJgiiYA7vUluoO5Qt7HR3ogf99ynWQD/ugYq2UvcKfxOL3dAjdFqBpXZKymYPU1NdniTisaIZiO88qdwz92V2bSeNeqNHa/4Y8kLknL4KL8s0kWQvqkrIe/41zZ5kIR7Ssiqe5Dc2v3yUI5ppeKScz15mrwMZ/n+AAgAA"
              )
            },
            { "Arena/ClassicOriginal/Presentation/Registries/ARENA_CLASSIC_TEXTURE_FAMILY_REGISTRY_V01.json",
              new PayloadSpec(
                    1617,
                    "9227eb6f5897f4a661ccbcaf146021807a3fc3b5e9fe1a4d242f18f1632212dd",
                    "H4sIAAAAAAACA71UW0/bMBR+76+o8owovO7NSx2w5Cad4zDYNFlu4rYezkW2040h/vtOLi0tQpNAaI8+1+/7fM55nEyngWz9trbaS693SuTSS1Nvgk/TADmnvJshqyo5C410TueJ1RtdSTNbWuVU1SXV1WwOSTPEcIxESFGaklAsGU5xzBEnSSyymPA7AQ7MxQLFJMIpFzcXl+c/XV0FZx2KQq1la7yDxo/wBktelw00cdCgQxPXlepDwbXWxivbWZe1rvzeXOqmlE1XYi2NU6O1kUZ5r4Qu+gREz8OE7lOc3azA7G2rwPDUQ1lLbVqrxEpt5U7XfZ8IEQrckhTPRZSwjsUc8YTdCWA9xwyzYMw1ZiXz+5PkLAYxEnoDufh2SUlI+D661OZB1DtlrS5Uh/x7j2uQoBehWoOnylVX6JpcXY/IwWf0Zut1tRFlXfTu0x8gMceMANY5STmKQ/ycWUqfb4WtzVHL3hHRJGGHODB8RZQev0NMKImvgtHy41DSebkySoyMBq0HPBzf8oxhwQkFAZIl+pIdQfFWVq6RMGP5w4HIy6B2d3DFCVsgSr5BqTRjEQqxYAk9it1Jo4t+LAVg8q3rkYQhXnI8fw77ZWXTeZhqlPQDn6ez/yf+q7wJjNKtuBCfSYxgtMKMJxkP3qDxy4z3dDkWG9b3Bosoo1REDC3eLzOcj7L5AJUZvgJB+7UbNuqlrrLS5QBrkGlc7jdoCPdpgU5IvKriP5AcKTgU627gPv5DJJyMqxdYtdHO21Mm+yHcM4rQgtC7A4Lu8gZjtqtN2yO4V51UQVXbEmD9UcXUtXYtcziDuirgC869+u27s9j9ldf+YSgBp2u80JeTp8lfsLhhp1EGAAA="
              )
            }
        };
        /// <summary>
        /// An immutable record of the three facts needed to rebuild and verify one payload. The
        /// table builds it once at type initialization, and after that it is only read.
        /// </summary>
        private sealed class PayloadSpec
        {
            /// <summary>
            /// The argument order is the decompressed byte length, then the hex digest, then the
            /// base64 gzip text, which matches every entry in the table above.
            /// </summary>
            internal PayloadSpec(int length, string sha256, string gzipBase64)
            {
                Length = length;
                Sha256 = sha256;
                GzipBase64 = gzipBase64;
            }
            /// <summary>
            /// The exact number of bytes the payload must have after decompression.
            /// RequireCanonicalAsset compares it with the inflated array's Length.
            /// </summary>
            internal int Length { get; private set; }
            /// <summary>
            /// A hex SHA-256 digest of the decompressed bytes, not of the gzip or base64 text. It
            /// is compared without regard to case.
            /// </summary>
            internal string Sha256 { get; private set; }
            /// <summary>
            /// Base64 text of the gzip-compressed payload. It is decoded only inside Inflate, and
            /// only on a cache miss.
            /// </summary>
            internal string GzipBase64 { get; private set; }
        }
    }
}
