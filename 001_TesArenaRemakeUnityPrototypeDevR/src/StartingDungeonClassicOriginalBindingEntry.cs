/*
 * Serializable record for one binding. It holds the Unity texture and material, the source texture
 * identity, and the fields the catalog compares to decide whether two entries with that identity
 * agree. Strings default to empty and StableReferenceIds to an empty array, so a fresh entry adds
 * no keys to the catalog's indexes.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [Serializable]
    public sealed class StartingDungeonClassicOriginalBindingEntry
    {
        public int FrameIndex;
        public int ExpectedWidth;
        public int ExpectedHeight;
        public Texture2D Texture;
        public Material Material;
        public string BindingId = "";
        public string DescriptorCategory = "";
        public string OriginalTextureIdentifier = "";
        public string OriginalFilename = "";
        public string SourceManifestId = "";
        public string SourceSha256 = "";
        public string DerivedPngSha256 = "";
        public string PaletteIdentity = "";
        public string AlphaTreatment = "";
        public string WrapMode = "";
        public string TextureAssetPath = "";
        public string TextureGuid = "";
        public string MaterialAssetPath = "";
        public string MaterialGuid = "";
        public string BindingDisposition = "";
        public string[] StableReferenceIds = Array.Empty<string>();
    }
}
