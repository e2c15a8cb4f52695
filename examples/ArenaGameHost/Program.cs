using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace ArenaRebuilt.GameHost
{
    /// <summary>
    /// Starts the game as the engine would: Unity's data folder beside the program, the
    /// [RuntimeInitializeOnLoadMethod] methods before the first scene (the game's start gate runs
    /// there and exits the process when this launch was not prepared by the launcher), the first
    /// scene's objects, then one frame after another until the game asks to quit.
    /// </summary>
    public static class Program
    {
        // Unity's data folder is named after the engine executable ("Arena Rebuilt Game.exe").
        private const string DataFolderName = "Arena Rebuilt Game_Data";
        private const double FrameSeconds = 1.0 / 60.0;

        public static int Main(string[] args)
        {
            StandInPlayerLoop.DataPath = Path.Combine(AppContext.BaseDirectory, DataFolderName);
            StandInPlayerLoop.StreamingAssetsPath = Path.Combine(StandInPlayerLoop.DataPath, "StreamingAssets");
            StandInPlayerLoop.IsBatchMode = args.Contains("-batchmode");

            StandInPlayerLoop.RunRuntimeInitializeMethodsBeforeSceneLoad(ArenaFirstSceneV01.GameAssemblies);
            ArenaFirstSceneV01.Build();
            StandInPlayerLoop.RunRuntimeInitializeMethodsAfterSceneLoad(ArenaFirstSceneV01.GameAssemblies);

            var clock = Stopwatch.StartNew();
            var last = clock.Elapsed.TotalSeconds;
            while (!StandInPlayerLoop.QuitRequested)
            {
                var now = clock.Elapsed.TotalSeconds;
                StandInPlayerLoop.Tick((float)(now - last));
                last = now;
                var wait = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }

            StandInPlayerLoop.Shutdown();
            return 0;
        }
    }
}
