/*
 * Immutable record holding one boat image: source session, member and hash, pixel size, draw
 * offsets, raw RGBA bytes, and two derived hashes.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;

namespace TesArenaRemake.Foundation;

public sealed record ArenaOriginalBoatVisualProductV01(string SourceSessionIdentity,
    string SourceMember,
    string SourceSha256,
    int Width,
    int Height,
    int XOffset,
    int YOffset,
    byte[] Rgba32,
    string NormalizedRgbaSha256,
    string DerivedPngSha256);
