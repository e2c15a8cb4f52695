/*
 * Checks that a loaded runtime map product is exactly the starting-dungeon package this plan was
 * built for, and if so returns a fixed table of binding routes. Require runs its gates in order:
 * product identity and package digest, then gathering every stable id the package declares, then
 * confirming each route's referenced ids exist, then confirming each resolved surface texture has
 * a route, and last an order-insensitive match of the manifest's population, container, fixed-item
 * and loot lists against the constant lists here. A failed gate throws InvalidDataException
 * carrying a code string. Require only reads the product, and the only state is the static
 * read-only tables it hands back.
 */
using System.Linq;
using System.Security.Cryptography;
using TesArenaRemake.Foundation;
using TesArenaRemake.ItemRuntime;
using TesArenaRemake.MapRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.Authoring;
using TesArenaRemake.UnityPrototype.DevRoom.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

internal static partial class ArenaExactRuntimeMapBindingPlanV01
{
    /// <summary>
    /// Tag for this plan itself; Require checks the product against a different schema literal, not
    /// this one.
    /// </summary>
    public const string SchemaId = "ARENA_EXACT_RUNTIME_MAP_BINDING_PLAN_V01";
    /// <summary>
    /// Require demands this id on the product, its package identity and its manifest, using
    /// case-sensitive ordinal string inequality.
    /// </summary>
    public const string MapId = "ARENA-MAP-STARTING-DUNGEON-0001";
    /// <summary>
    /// Checked in the same three places as MapId, also case-sensitively.
    /// </summary>
    public const string MapFamily = "FIXED_STARTING_DUNGEON";
    public const string AcceptedMatrixSha256 = "d88d31f75be1b12232b27dfba6d1f3d6676c98974375da4e7e942c0450807946";
    public const string AcceptedPresentationSha256 = "e388922914171ea7ea5b7a6100751f1b289e7cd3d57dbc25177d66d1e5820468";
    /// <summary>
    /// Compared with product.PackageSha256 ignoring case, so the same digest written in upper-case
    /// hex still passes.
    /// </summary>
    public const string AcceptedPackageSha256 = "54cd2a1849e8ad386639b2e02ff331fa451f4687862c0aacdd4c1b7b11fd0249";
    public const string PlanSha256 = "bd9881e189578a0ce256eca1e1a37c9ea4615ba3fb74e00acb75a8a754273d8e";
    public const string PresentationGroupId = "MAP_RUNTIME/ARENA-MAP-STARTING-DUNGEON-0001/PRESENTATION";
    /// <summary>
    /// Population routes report this constant as their group; presentation routes read their group
    /// id from the handler value instead.
    /// </summary>
    public const string PopulationGroupId = "MAP_RUNTIME/ARENA-MAP-STARTING-DUNGEON-0001/POPULATION";

    /// <summary>
    /// Entry i is what the second selector of route BINDING-0024+i returns, so reordering this
    /// array changes which facing each population route names. Require's manifest comparison sorts
    /// both sides, so the manifest may list these in any order.
    /// </summary>
    public static readonly string[] PopulationReferences =
    ["POP-CREATURE-0256-TYPE-17-FACING-0","POP-CREATURE-0256-TYPE-17-FACING-1","POP-CREATURE-0256-TYPE-17-FACING-2","POP-CREATURE-0256-TYPE-17-FACING-3","POP-CREATURE-0256-TYPE-17-FACING-4","POP-CREATURE-0256-TYPE-17-FACING-5","POP-CREATURE-0256-TYPE-17-FACING-6","POP-CREATURE-0256-TYPE-17-FACING-7"];
    /// <summary>
    /// Must match the manifest's container list as a multiset: same strings, same count of each.
    /// </summary>
    public static readonly string[] ContainerReferences =
    ["ENT:168:24:0"];
    /// <summary>
    /// Matched against the manifest's fixed-item list in the same order-insensitive,
    /// count-sensitive way.
    /// </summary>
    public static readonly string[] FixedItemReferences =
    ["ENT:135:17:0"];
    /// <summary>
    /// Holds the container and fixed-item references together, so the manifest's loot list must
    /// carry each of the two exactly once.
    /// </summary>
    public static readonly string[] LootReferences =
    ["ENT:135:17:0","ENT:168:24:0"];

    /// <summary>
    /// Each route holds a binding id, a kind, a group selector, a digest selector, the stable ids
    /// it depends on, a texture descriptor and a factory run against a handler value. The 24
    /// presentation routes split 25 level ids among them (BINDING-0001 takes two), cycle through
    /// four 64×64 textures, and read the payload byte length from the handler value rather than
    /// fixing it. The 8 population routes ignore their argument, all depend on one entity id, and
    /// have no texture and a null factory result.
    /// </summary>
    private static readonly ArenaExactRuntimeMapBindingRouteV01[] Routes =
    [
        new("BINDING-0000", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00000"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", "1171d342b8c0e0a1415534e6acab83b7c105c1b5d4e2112e1b165ae29ab4a0b1", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0001", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00001","ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00016"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", "f37ccd01ae3085ccd6b5424d6b4c39b9ca3048d1f40108e31e80a5eb295a968d", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0002", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00002"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", "4ce121aadeea9a14b19a1f18e5623253928401e92b0b61ff3c07fb06b2442d16", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0003", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00003"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", "7c007fb4f2636ee87fa57be7e533b4a0b5406e3edc288afea09b066366e43473", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0004", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00004"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", "1171d342b8c0e0a1415534e6acab83b7c105c1b5d4e2112e1b165ae29ab4a0b1", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0005", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00005"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", "f37ccd01ae3085ccd6b5424d6b4c39b9ca3048d1f40108e31e80a5eb295a968d", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0006", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00006"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", "4ce121aadeea9a14b19a1f18e5623253928401e92b0b61ff3c07fb06b2442d16", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0007", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00007"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", "7c007fb4f2636ee87fa57be7e533b4a0b5406e3edc288afea09b066366e43473", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0008", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00012"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", "1171d342b8c0e0a1415534e6acab83b7c105c1b5d4e2112e1b165ae29ab4a0b1", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0009", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00013"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", "f37ccd01ae3085ccd6b5424d6b4c39b9ca3048d1f40108e31e80a5eb295a968d", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0010", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00014"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", "4ce121aadeea9a14b19a1f18e5623253928401e92b0b61ff3c07fb06b2442d16", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0011", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00015"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", "7c007fb4f2636ee87fa57be7e533b4a0b5406e3edc288afea09b066366e43473", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0012", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00017"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", "1171d342b8c0e0a1415534e6acab83b7c105c1b5d4e2112e1b165ae29ab4a0b1", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0013", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00018"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", "f37ccd01ae3085ccd6b5424d6b4c39b9ca3048d1f40108e31e80a5eb295a968d", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0014", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00019"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", "4ce121aadeea9a14b19a1f18e5623253928401e92b0b61ff3c07fb06b2442d16", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0015", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00020"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", "7c007fb4f2636ee87fa57be7e533b4a0b5406e3edc288afea09b066366e43473", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0016", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00021"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", "1171d342b8c0e0a1415534e6acab83b7c105c1b5d4e2112e1b165ae29ab4a0b1", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0017", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00022"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", "f37ccd01ae3085ccd6b5424d6b4c39b9ca3048d1f40108e31e80a5eb295a968d", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0018", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00023"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", "4ce121aadeea9a14b19a1f18e5623253928401e92b0b61ff3c07fb06b2442d16", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0019", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00024"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", "7c007fb4f2636ee87fa57be7e533b4a0b5406e3edc288afea09b066366e43473", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0020", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00008"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", "1171d342b8c0e0a1415534e6acab83b7c105c1b5d4e2112e1b165ae29ab4a0b1", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-9", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0021", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00009"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", "f37ccd01ae3085ccd6b5424d6b4c39b9ca3048d1f40108e31e80a5eb295a968d", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-11", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0022", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00010"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", "4ce121aadeea9a14b19a1f18e5623253928401e92b0b61ff3c07fb06b2442d16", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-26", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0023", "PRESENTATION_BINDING_GROUP", (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationGroupId, (ArenaRuntimeHandlerPresentationV01 value) => value.PresentationSha256, ["ARENA-MAP-STARTING-DUNGEON-0001-PT-LEVEL-0002-00011"], new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", "7c007fb4f2636ee87fa57be7e533b4a0b5406e3edc288afea09b066366e43473", 64, 64), (ArenaRuntimeHandlerPresentationV01 value) => new("ARENA-BINARY-BYTES-0009-K-256-COLOR-0-33", 64, 64, "RGBX8_UNITY_TEXTURE2D_PIXELS32", value.TexturePayloadByteLength)),
        new("BINDING-0024", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[0], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0025", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[1], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0026", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[2], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0027", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[3], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0028", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[4], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0029", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[5], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0030", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[6], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!),
        new("BINDING-0031", "POPULATION_ADMISSION", (ArenaRuntimeHandlerPresentationV01 _) => PopulationGroupId, (ArenaRuntimeHandlerPresentationV01 _) => PopulationReferences[7], ["ENT:168:24:0"], null, (ArenaRuntimeHandlerPresentationV01 _) => null!)
    ];

    /// <summary>
    /// Returns the same static route array on every successful call, so callers share one instance.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ArenaExactRuntimeMapBindingRouteV01> Require(
        ArenaRuntimeMapProductV01 product)
    {
        // The null test comes first, so a null product short-circuits into the mismatch exception
        // instead of a NullReferenceException. A product that embeds the raw original payload is
        // rejected even when every id matches, and a blank or whitespace-only session identity
        // fails as well.
        if (product == null ||
            product.Schema != "ARENA_RUNTIME_MAP_PRODUCT_V01" ||
            product.MapId != MapId ||
            product.MapFamily != MapFamily ||
            product.Package.Identity.MapId != MapId ||
            product.Package.Identity.MapFamily != MapFamily ||
            product.Manifest.MapId != MapId ||
            product.Manifest.MapFamily != MapFamily ||
            product.Manifest.RawOriginalPayloadEmbedded ||
            string.IsNullOrWhiteSpace(product.SourceSessionIdentity) ||
            !string.Equals(product.PackageSha256, AcceptedPackageSha256, System.StringComparison.OrdinalIgnoreCase))
        {
            // One code covers every identity failure, so the message alone does not say which
            // field disagreed.
            throw new System.IO.InvalidDataException("EXACT_MAP_BINDING_PRODUCT_IDENTITY_MISMATCH");
        }

        // Ordinal set of every id the package declares, across all kinds. Add simply returns false
        // on a repeat, so an id listed in two sections, such as a surface binding id that is also
        // a wall id, neither throws nor counts twice.
        System.Collections.Generic.HashSet<string> stableIds = new(System.StringComparer.Ordinal);
        // Surface binding ids go in first; their texture identities are checked separately further
        // down.
        foreach (ArenaNormalizedSurfaceBinding binding in product.Package.SurfaceBindings)
        {
            stableIds.Add(binding.SurfaceBindingId);
        }

        // Wall and floor descriptors share one descriptor type and both contribute their
        // SurfaceId.
        foreach (ArenaNormalizedSurfaceDescriptor descriptor in product.Package.WallDescriptors)
        {
            stableIds.Add(descriptor.SurfaceId);
        }

        foreach (ArenaNormalizedSurfaceDescriptor descriptor in product.Package.FloorDescriptors)
        {
            stableIds.Add(descriptor.SurfaceId);
        }

        // Ceilings have their own descriptor type but feed the same SurfaceId namespace.
        foreach (ArenaNormalizedCeilingDescriptor descriptor in product.Package.CeilingDescriptors)
        {
            stableIds.Add(descriptor.SurfaceId);
        }

        // Door ids share the set with surface ids, so a route may depend on either kind of id
        // without saying which.
        foreach (ArenaNormalizedDoor door in product.Package.DoorDescriptors)
        {
            stableIds.Add(door.DoorId);
        }

        // Item, loot, quest and trigger anchors are chained into one pass; population routes
        // depend on an entity id that has to appear somewhere in the set, whichever anchor list
        // carries it.
        foreach (ArenaNormalizedAnchor anchor in product.Package.ItemAnchors.Concat(product.Package.LootAnchors).Concat(product.Package.QuestAnchors).Concat(product.Package.TriggerAnchors))
        {
            stableIds.Add(anchor.AnchorId);
        }

        // Entrances, exits and level transitions add their TransitionId, completing the set before
        // any route is checked.
        foreach (ArenaNormalizedTransition transition in product.Package.EntrancesAndExits.Concat(product.Package.LevelTransitions))
        {
            stableIds.Add(transition.TransitionId);
        }

        // Routes are walked in array order, so the first route with a missing dependency decides
        // the reported binding id.
        foreach (ArenaExactRuntimeMapBindingRouteV01 route in Routes)
        {
            // Every id a route names must be present. For example, if the package lacks the level
            // id ending in 00016, BINDING-0001 fails here even though its other id ending in 00001
            // is present.
            if (route.StableReferenceIds.Any(value => !stableIds.Contains(value)))
            {
                // The binding id is appended so the failing route can be found in the table.
                throw new System.IO.InvalidDataException("EXACT_MAP_BINDING_STABLE_REFERENCE_MISMATCH:" + route.BindingId);
            }
        }

        // Collects whatever TextureIdentity each route exposes, ordinally; the four presentation
        // textures repeat every fourth route, so they collapse to a few distinct entries.
        System.Collections.Generic.HashSet<string> routedIdentities = Routes
            .Select(value => value.TextureIdentity)
            .ToHashSet(System.StringComparer.Ordinal);
        // Only package to route is checked: each surface binding whose texture is not the literal
        // UNRESOLVED_EXPLICIT needs a route with that identity. A route whose texture no surface
        // uses still passes, and unresolved surfaces are allowed through without a route.
        if (product.Package.SurfaceBindings.Any(value =>
            value.TextureIdentity != "UNRESOLVED_EXPLICIT" &&
            !routedIdentities.Contains(value.TextureIdentity)))
        {
            // Raised for the first surface whose texture has no route; the identity is not
            // included in the message.
            throw new System.IO.InvalidDataException("EXACT_MAP_BINDING_TEXTURE_ROUTE_MISSING");
        }

        // These four comparisons run only after all surface and route gates pass, and the first
        // list that disagrees decides the family named in the exception.
        RequireReferences(product.Manifest.PopulationReferences, PopulationReferences, "POPULATION");
        RequireReferences(product.Manifest.ContainerReferences, ContainerReferences, "CONTAINER");
        RequireReferences(product.Manifest.FixedItemReferences, FixedItemReferences, "FIXED_ITEM");
        RequireReferences(product.Manifest.LootReferences, LootReferences, "LOOT");
        // Reached only when every gate above has passed; the array is returned as IReadOnlyList.
        return Routes;
    }

    /// <summary>
    /// Multiset equality between a manifest list and a constant list, with family naming which list
    /// failed in the thrown code.
    /// </summary>
    private static void RequireReferences(
        System.Collections.Generic.IReadOnlyList<string> actual,
        System.Collections.Generic.IReadOnlyList<string> expected,
        string family)
    {
        // Both sides are sorted ordinally and then compared item by item, so order is ignored but
        // counts and case are not. For example, [B, A] matches [A, B], while [A, A, B] fails
        // against [A, B] because the lengths differ.
        if (!actual.OrderBy(value => value, System.StringComparer.Ordinal)
            .SequenceEqual(expected.OrderBy(value => value, System.StringComparer.Ordinal), System.StringComparer.Ordinal))
        {
            // The code reads EXACT_MAP_ + family + _REFERENCE_MISMATCH, for instance
            // EXACT_MAP_LOOT_REFERENCE_MISMATCH.
            throw new System.IO.InvalidDataException("EXACT_MAP_" + family + "_REFERENCE_MISMATCH");
        }
    }
}
