using System.Reflection;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.GameStart;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace ArenaRebuilt.GameHost
{
    /// <summary>
    /// The game's first scene, built in code (no scene files exist): the player rig, the map loader
    /// object with the first-person viewmodel and the spell effects as its children, and the
    /// game-start shell root. Each object is filled while inactive and then
    /// activated, as a scene load wakes its objects: the rig and the loader first, the shell last,
    /// since the shell's Awake looks the other two up.
    /// </summary>
    public static class ArenaFirstSceneV01
    {
        /// <summary>
        /// The game's assemblies, in the order they reference each other.
        /// </summary>
        public static readonly Assembly[] GameAssemblies =
        {
            typeof(TesArenaRemake.Foundation.GameStart.ArenaPublicRuntimeBootGuardV01).Assembly,
            typeof(ArenaItemUnityAdapterV01).Assembly,
            typeof(ArenaProductionMapLoaderV01).Assembly,
            typeof(DevRoomOperatorController).Assembly,
            typeof(ArenaGameStartShellV01).Assembly
        };

        public static ArenaGameStartShellV01 Build()
        {
            var player = new GameObject("Player");
            player.SetActive(false);
            player.AddComponent<CharacterController>();
            player.AddComponent<DevRoomOperatorController>();
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.transform.SetParent(player.transform, false);
            camera.AddComponent<Camera>();
            camera.AddComponent<AudioListener>();

            var loaderObject = new GameObject("ArenaProductionMapLoader");
            loaderObject.SetActive(false);
            var generator = loaderObject.AddComponent<NormalizedMapUnityGenerator>();
            var population = loaderObject.AddComponent<ArenaPopulationCompilerRuntimeV01>();
            var playable = loaderObject.AddComponent<ArenaStartingDungeonPlayableController>();
            var loader = loaderObject.AddComponent<ArenaProductionMapLoaderV01>();
            loader.BootstrapGenerator = generator;
            loader.BootstrapPopulationCompiler = population;
            loader.PlayableController = playable;
            loader.PlayerRoot = player.transform;
            // The weapon in view and the spell effects, which the playable controller's Awake finds
            // among the loader object's children.
            AddChild<ArenaFirstPersonViewmodelRuntime>(loaderObject, "ArenaFirstPersonViewmodel");
            AddChild<ArenaSpellVfxRuntime>(loaderObject, "ArenaSpellVfx");

            var shellObject = new GameObject("ArenaGameStartShell");
            shellObject.SetActive(false);
            var shell = shellObject.AddComponent<ArenaGameStartShellV01>();

            player.SetActive(true);
            loaderObject.SetActive(true);
            shellObject.SetActive(true);
            return shell;
        }

        private static void AddChild<T>(GameObject parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<T>();
        }
    }
}
