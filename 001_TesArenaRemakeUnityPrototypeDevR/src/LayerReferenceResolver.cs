using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// What one distinct word of a MIF layer means, with the textures and flat it names in the
    /// level's INF. The word rules are those of the project's MIF analysis and importer:
    /// FLOR keeps the floor texture (1-based) in its high byte, 12/13/14 being the dry, wet and lava
    /// chasms (drawn with the INF's *DRYCHASM, *WETCHASM and *LAVACHASM textures); MAP1 with bit 15
    /// clear is a wall (equal bytes, texture = byte - 1) or a raised platform (side texture = low
    /// byte - 1, cap texture *BOXCAP:n with n in bits 3-6 of the high byte); with bit 15 set the top
    /// nibble picks 0x8 flat (index in the low byte), 0x9 transparent wall, 0xA edge and 0xB door
    /// (texture in the low six bits, edge facing or door type in bits 6-7) and 0xD diagonal
    /// (handedness in bit 8); MAP2 is empty or a ceiling wall (texture in the low seven bits).
    /// Plain choice: a raised platform shows its cap texture on both its top and bottom faces.
    /// </summary>
    public static class LayerReferenceResolver
    {
        public static LayerReferenceMetadata ResolveValue(int levelIndex, string layerTag, int value, int count, InfMetadata info)
        {
            if (string.IsNullOrEmpty(layerTag)) throw new ArgumentException("Layer tag is required.", nameof(layerTag));
            value &= 0xFFFF;
            int hi = (value & 0xFF00) >> 8;
            int lo = value & 0x00FF;
            var textures = new List<TextureReferenceMetadata>();
            string kind;
            string doorType = null;
            string facing = null;
            FlatReferenceMetadata flat = null;
            switch (layerTag)
            {
                case "FLOR":
                    kind = hi switch { 12 => "DryChasm", 13 => "WetChasm", 14 => "LavaChasm", _ => "Floor" };
                    int floorTexture = kind switch
                    {
                        "DryChasm" => Special(info, "*DRYCHASM"),
                        "WetChasm" => Special(info, "*WETCHASM"),
                        "LavaChasm" => Special(info, "*LAVACHASM"),
                        _ => hi - 1
                    };
                    Add(textures, info, "Floor", floorTexture);
                    break;
                case "MAP1":
                    if (value == 0)
                    {
                        kind = "Empty";
                    }
                    else if ((value & 0x8000) == 0)
                    {
                        if (hi == lo)
                        {
                            kind = "Wall";
                            Add(textures, info, "Side", hi - 1);
                        }
                        else
                        {
                            kind = "Raised";
                            Add(textures, info, "Side", lo - 1);
                            int cap = Special(info, "*BOXCAP:" + ((hi & 0x78) >> 3));
                            Add(textures, info, "Ceiling", cap);
                            Add(textures, info, "Floor", cap);
                        }
                    }
                    else
                    {
                        switch ((value & 0xF000) >> 12)
                        {
                            case 0x8:
                                kind = "EntityOrFlat";
                                var entry = info?.FlatEntries?.FirstOrDefault(candidate => candidate.Index == lo);
                                flat = new FlatReferenceMetadata(lo, entry, entry == null ? "FLAT_INDEX_NOT_IN_INF" : "");
                                break;
                            case 0x9:
                                kind = "TransparentWall";
                                Add(textures, info, "Side", lo - 1);
                                break;
                            case 0xA:
                                kind = "Edge";
                                facing = ((value & 0x00C0) >> 6) switch
                                {
                                    0 => "PositiveX",
                                    1 => "NegativeZ",
                                    2 => "NegativeX",
                                    _ => "PositiveZ"
                                };
                                Add(textures, info, "Side", (value & 0x003F) - 1);
                                break;
                            case 0xB:
                                kind = "Door";
                                doorType = ((value & 0x00C0) >> 6).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                Add(textures, info, "Side", (value & 0x003F) - 1);
                                break;
                            case 0xC:
                                kind = "Unknown0xC";
                                break;
                            case 0xD:
                                kind = "Diagonal";
                                facing = (value & 0x0100) == 0 ? "RightDiagonal" : "LeftDiagonal";
                                Add(textures, info, "Side", lo - 1);
                                break;
                            default:
                                kind = "OtherVoxel";
                                break;
                        }
                    }
                    break;
                case "MAP2":
                    kind = value == 0 ? "Empty" : "CeilingWall";
                    if (value != 0) Add(textures, info, "Side", (value & 0x007F) - 1);
                    break;
                default:
                    kind = "Unknown";
                    break;
            }
            return new LayerReferenceMetadata(levelIndex, layerTag, value, count, kind, doorType, facing, textures, flat);
        }

        private static int Special(InfMetadata info, string directive)
        {
            return info?.SpecialTextureIds != null && info.SpecialTextureIds.TryGetValue(directive, out int id) ? id : -1;
        }

        private static void Add(List<TextureReferenceMetadata> textures, InfMetadata info, string role, int textureId)
        {
            if (textureId < 0) return;
            var entry = info?.VoxelTextureEntries?.FirstOrDefault(candidate => candidate.Index == textureId);
            textures.Add(new TextureReferenceMetadata(role, textureId, entry));
        }
    }
}
