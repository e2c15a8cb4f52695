using System;
using System.IO;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The shared asset hub of the map runtime. The loader binds itself and the generator in use,
    /// activates the map product whose assets are current, and every presentation compiler loads
    /// its PNGs, profile, catalog and JSON through here. Asset paths are project paths starting with
    /// "Assets/"; they resolve into the active store's Hydrated/Assets, else beside
    /// Application.dataPath, and are read through ArenaMapReadV01, which
    /// requests a missing file from the direct-source content service when that runtime is active.
    /// </summary>
    public static class ArenaHydratedMapAssetsV01
    {
        public const string PresentationProfileResource = "ArenaMapPresentationProfileV01";
        public const string PresentationCatalogResource = "ArenaPresentationAssetCatalogV01";
        private const string PresentationProfileAsset = "Assets/Arena/ClassicOriginal/Presentation/Profiles/ArenaMapPresentationProfileV01.json";
        private const string OriginalUiRoot = "Assets/Arena/ClassicOriginal/Ui/Textures/";

        private static readonly object Sync = new object();
        private static ArenaMapPresentationProfileV01 profile;
        private static ArenaPresentationAssetCatalogV01 catalog;

        public static ArenaProductionMapLoaderV01 ProductionLoader { get; private set; }
        public static NormalizedMapUnityGenerator Generator { get; private set; }
        public static ArenaNormalizedMapPackage GeneratorPackage { get; private set; }
        public static bool GeneratorSourceComplete { get; private set; }
        public static ArenaRuntimeMapProductV01 ActiveMapProduct { get; private set; }

        public static void BindProductionLoader(ArenaProductionMapLoaderV01 loader)
        {
            ProductionLoader = loader;
        }

        public static void BindGenerator(NormalizedMapUnityGenerator generator)
        {
            BindGenerator(generator, null, false);
        }

        /// <summary>
        /// Binds the generator that resolves materials next. The flag says the package is a
        /// source-complete wilderness window, whose catalog is built from the settlement package.
        /// </summary>
        public static void BindGenerator(NormalizedMapUnityGenerator generator, ArenaNormalizedMapPackage package, bool sourceCompleteWilderness)
        {
            lock (Sync)
            {
                Generator = generator;
                GeneratorPackage = package;
                GeneratorSourceComplete = sourceCompleteWilderness;
            }
        }

        public static void ActivateMapProduct(ArenaRuntimeMapProductV01 product)
        {
            lock (Sync)
            {
                ActiveMapProduct = product ?? throw new ArgumentNullException(nameof(product));
            }
        }

        public static Texture2D LoadPngAsset(string assetPath, TextureWrapMode wrapMode)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = Path.GetFileNameWithoutExtension(assetPath),
                wrapMode = wrapMode,
                // Classic presentation keeps the original pixels: no filtering between texels.
                filterMode = FilterMode.Point
            };
            if (!texture.LoadImage(ArenaMapReadV01.Bytes(ResolveAssetPath(assetPath))))
            {
                throw new InvalidDataException("HYDRATED_PNG_ASSET_INVALID:" + assetPath);
            }
            return texture;
        }

        /// <summary>
        /// The profile placed in Resources wins; otherwise the qualified profile JSON under the
        /// presentation profiles folder is read. Null when neither exists.
        /// </summary>
        public static ArenaMapPresentationProfileV01 LoadPresentationProfileOrResource()
        {
            lock (Sync)
            {
                if (profile != null) return profile;
                profile = Resources.Load<ArenaMapPresentationProfileV01>(PresentationProfileResource);
                if (profile == null)
                {
                    var path = ResolveAssetPath(PresentationProfileAsset);
                    if (File.Exists(path) || ArenaDirectSourceRuntimeV01.Active)
                    {
                        profile = JsonUtility.FromJson<ArenaMapPresentationProfileV01>(ArenaMapReadV01.Text(path));
                    }
                }
                return profile;
            }
        }

        public static ArenaPresentationAssetCatalogV01 LoadPresentationCatalogOrResource()
        {
            lock (Sync)
            {
                if (catalog == null)
                    catalog = Resources.Load<ArenaPresentationAssetCatalogV01>(PresentationCatalogResource);
                return catalog;
            }
        }

        /// <summary>
        /// The wilderness catalog of a source-complete run: the shared catalog, named after the
        /// settlement package it serves.
        /// </summary>
        public static ArenaPresentationAssetCatalogV01 LoadSourceCompleteWildernessCatalog(
            ArenaMapPresentationProfileV01 presentationProfile,
            ArenaNormalizedMapPackage settlementPackage)
        {
            if (presentationProfile == null) throw new ArgumentNullException(nameof(presentationProfile));
            if (settlementPackage == null) throw new ArgumentNullException(nameof(settlementPackage));
            presentationProfile.ValidateRequired();
            return LoadPresentationCatalogOrResource()
                ?? throw new InvalidOperationException("SOURCE_COMPLETE_WILDERNESS_CATALOG_REQUIRED:" + settlementPackage.Identity?.MapId);
        }

        /// <summary>Loads the profile and catalog off the main thread so the first wilderness frame finds them ready.</summary>
        public static Task PrewarmSourceCompleteWildernessArtifacts()
        {
            return Task.Run(() =>
            {
                LoadPresentationProfileOrResource();
                LoadPresentationCatalogOrResource();
            });
        }

        public static Texture2D RequireOriginalBoatTexture(string imageName)
        {
            if (string.IsNullOrWhiteSpace(imageName)) throw new ArgumentException("Original image name is required.", nameof(imageName));
            return LoadPngAsset(OriginalUiRoot + Path.GetFileNameWithoutExtension(imageName).ToUpperInvariant() + ".png", TextureWrapMode.Clamp);
        }

        /// <summary>The Resources text asset of that name, else the project JSON at the given Assets-relative path; null when neither exists.</summary>
        public static TextAsset LoadJsonTextAsset(string resourceName, string assetRelativePath)
        {
            var resource = Resources.Load<TextAsset>(resourceName);
            if (resource != null) return resource;
            var path = ResolveAssetPath("Assets/" + assetRelativePath);
            if (!File.Exists(path) && !ArenaDirectSourceRuntimeV01.Active) return null;
            return new TextAsset(ArenaMapReadV01.Text(path)) { name = resourceName };
        }

        /// <summary>
        /// A material of the classic shader over one texture. Cutout materials discard transparent
        /// texels; the profile's fog and player-light radii are copied so distance lighting matches.
        /// </summary>
        public static Material CreateClassicMaterial(
            string shaderName,
            Texture2D texture,
            ArenaMapPresentationProfileV01 presentationProfile,
            string materialName,
            bool cutout)
        {
            if (presentationProfile == null) throw new ArgumentNullException(nameof(presentationProfile));
            var shader = Shader.Find(shaderName) ?? throw new InvalidOperationException("CLASSIC_SHADER_REQUIRED:" + shaderName);
            var material = new Material(shader) { name = materialName, mainTexture = texture };
            material.SetFloat("_Cutout", cutout ? 1f : 0f);
            material.SetFloat("_FogStart", presentationProfile.FogStart);
            material.SetFloat("_FogEnd", presentationProfile.FogEnd);
            material.SetColor("_FogColor", presentationProfile.FogColor);
            material.SetFloat("_LightStart", presentationProfile.PlayerLightStartRadius);
            material.SetFloat("_LightEnd", presentationProfile.PlayerLightEndRadius);
            return material;
        }

        private static string ResolveAssetPath(string assetPath)
        {
            if (Path.IsPathRooted(assetPath)) return assetPath;
            // With a store active the project's Assets folder is the store's, where
            // ArenaMapReadV01 requests a missing file by the same key.
            var relative = assetPath.Replace('\\', '/');
            if (ArenaRuntimeContentRootV01.HydratedStoreActive && relative.StartsWith("Assets/", StringComparison.Ordinal))
                return ArenaRuntimeContentRootV01.ResolveHydratedAsset(relative.Substring("Assets/".Length));
            var projectRoot = Path.GetDirectoryName(Application.dataPath.TrimEnd('/', '\\')) ?? "";
            return Path.Combine(projectRoot, relative);
        }
    }
}
