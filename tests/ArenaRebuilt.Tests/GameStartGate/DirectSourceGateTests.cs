/*
 * Each test sets the nonce variable, may write a receipt named by the nonce's hash, and checks the
 * exception type and message from VerifyAndActivate. Each later case supplies what the earlier
 * ones lacked: a nonce, then a receipt, then an unexpired one, then a matching one, so each
 * reaches a later check. The last reaches the pointer file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.UnityPrototype.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.GameStartGate;

/// <summary>
/// The game's start gate refuses a start that the launcher did not prepare. Each test sets up
/// part of what the launcher writes in a temp package and expects the gate's refusal; none lets it
/// pass. The nonce is process-wide, so these run in one collection and restore it.
/// </summary>
[Collection("Direct source gate")]
public sealed class DirectSourceGateTests : IDisposable
{
    /// <summary>
    /// The gate reads this from the process environment, so its value is shared by every test in
    /// the process.
    /// </summary>
    const string NonceVariable = "ARENA_REBUILT_LAUNCH_SESSION_NONCE";
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own package folder and nonce.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "arena-gate-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// 32 random bytes, written as 64 lowercase hex characters.
    /// </summary>
    readonly string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public DirectSourceGateTests()
    {
        Directory.CreateDirectory(root);
        // Receipt hashes this file's bytes into engine_sha256.
        File.WriteAllBytes(Path.Combine(root, "Arena Rebuilt Game.exe"), "made-up engine"u8.ToArray());
    }

    public void Dispose()
    {
        // Cleared so that a later test does not start with this test's nonce.
        Environment.SetEnvironmentVariable(NonceVariable, null);
        // An IOException while deleting is ignored, so cleanup cannot fail a test.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public void StartedWithoutTheLauncher_IsRefused()
    {
        Environment.SetEnvironmentVariable(NonceVariable, null);

        var error = Assert.Throws<InvalidDataException>(() => ArenaPublicDirectSourceGateV01.VerifyAndActivate(root));

        Assert.Equal("DIRECT_LAUNCH_NONCE_MISSING_OR_INVALID", error.Message);
    }

    [Fact]
    public void ANonceWithoutItsPendingReceipt_IsRefused()
    {
        Environment.SetEnvironmentVariable(NonceVariable, nonce);

        var error = Assert.Throws<FileNotFoundException>(() => ArenaPublicDirectSourceGateV01.VerifyAndActivate(root));

        Assert.Equal("DIRECT_LAUNCH_RECEIPT_MISSING", error.Message);
    }

    [Fact]
    public void AnExpiredReceipt_IsRefusedAndCannotBeUsedAgain()
    {
        Environment.SetEnvironmentVariable(NonceVariable, nonce);
        WriteReceipt(Receipt(issued: DateTimeOffset.UtcNow.AddMinutes(-10), expires: DateTimeOffset.UtcNow.AddMinutes(-5)));

        var error = Assert.Throws<InvalidDataException>(() => ArenaPublicDirectSourceGateV01.VerifyAndActivate(root));

        Assert.Equal("DIRECT_LAUNCH_RECEIPT_EXPIRED", error.Message);
        // The same nonce then finds no receipt, because the refused attempt removed it. A receipt
        // cannot be tried twice.
        Assert.Equal("DIRECT_LAUNCH_RECEIPT_MISSING",
            Assert.Throws<FileNotFoundException>(() => ArenaPublicDirectSourceGateV01.VerifyAndActivate(root)).Message);
    }

    [Fact]
    public void AReceiptIssuedForAnotherNonce_IsRefused()
    {
        Environment.SetEnvironmentVariable(NonceVariable, nonce);
        var receipt = Receipt(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5));
        // Only the nonce hash changes. The engine hash and times stay valid, so the identity check
        // is what refuses it.
        receipt["nonce_sha256"] = new string('0', 64);
        WriteReceipt(receipt);

        var error = Assert.Throws<InvalidDataException>(() => ArenaPublicDirectSourceGateV01.VerifyAndActivate(root));

        Assert.Equal("DIRECT_LAUNCH_RECEIPT_IDENTITY_MISMATCH", error.Message);
    }

    [Fact]
    public void APointerNotFromThePinnedManifest_IsRefused()
    {
        Environment.SetEnvironmentVariable(NonceVariable, nonce);
        WriteReceipt(Receipt(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddMinutes(5)));
        Directory.CreateDirectory(Path.Combine(root, "GameFiles"));
        // The receipt is valid here, so the gate reaches this pointer file. Its schema fields look
        // right, but its manifest hash is not the pinned one.
        File.WriteAllText(Path.Combine(root, "GameFiles", "direct-source.json"), JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["schema_id"] = "ARENA_REBUILT_0_9_0_DIRECT_SOURCE_POINTER_V07",
            ["version"] = "0.9.0",
            ["architecture"] = "DIRECT_CLASSIC_SOURCE_WITH_ON_DEMAND_CACHE_V04",
            ["external_source_role"] = "VALIDATED_EXTERNAL_ORIGINAL_ARENA_REQUIRED_EVERY_LAUNCH",
            ["cache_role"] = "USER_LOCAL_OWNED_DERIVED_ON_DEMAND_CACHE_EMPTY_ALLOWED",
            ["source_identity_role"] = "PINNED_MANIFEST_AND_CRITICAL_FILE_HASHES",
            ["source_manifest_sha256"] = new string('a', 64)
        }));

        var error = Assert.Throws<InvalidDataException>(() => ArenaPublicDirectSourceGateV01.VerifyAndActivate(root));

        Assert.Equal("DIRECT_SOURCE_POINTER_IDENTITY_MISMATCH", error.Message);
    }

    /// <summary>
    /// The receipt as the launcher writes it (snake_case names), for this test's nonce and engine.
    /// </summary>
    Dictionary<string, object> Receipt(DateTimeOffset issued, DateTimeOffset expires) => new()
    {
        ["schema_id"] = "ARENA_REBUILT_0_9_0_DIRECT_LAUNCH_RECEIPT_V02",
        ["nonce_sha256"] = Sha256(Encoding.UTF8.GetBytes(nonce)),
        ["engine_sha256"] = Sha256(File.ReadAllBytes(Path.Combine(root, "Arena Rebuilt Game.exe"))),
        ["issued_utc"] = issued.ToString("O"),
        ["expires_utc"] = expires.ToString("O")
    };

    void WriteReceipt(Dictionary<string, object> receipt)
    {
        // CreateDirectory makes every missing folder on the way.
        var pending = Directory.CreateDirectory(Path.Combine(root, "GameFiles", "Runtime", "PrivateWork", "launch-sessions", "pending")).FullName;
        // Named by the nonce's hash, the same value the receipt stores in nonce_sha256.
        File.WriteAllText(Path.Combine(pending, Sha256(Encoding.UTF8.GetBytes(nonce)) + ".json"), JsonSerializer.Serialize(receipt));
    }

    /// <summary>
    /// Lowercase hex SHA-256, the form the receipt fields use.
    /// </summary>
    static string Sha256(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
}
