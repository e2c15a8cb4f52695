/*
 * Chooses the loading caption from an explicit request, renderer readiness, the current screen and
 * a status string, then draws it centred over a black full-screen fill with animated dots.
 * AfterPaint delays main-thread work so the caption can show first. Draw uses IMGUI calls and so
 * belongs inside OnGUI.
 */
using System;
using System.Collections;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public static class ArenaLoadingPresentationV01
{
    static GUIStyle captionStyle;

    public static string Caption(ArenaGameStartScreenV01 screen, bool rendererReady,
        string requested, string status, bool launcherVisible = false)
    {
        // Checks run in priority order: a non-ready renderer with status "RESTORING SAVE…" shows
        // "Preparing interface", because readiness is tested first.
        if (requested.Length != 0) return requested;
        if (rendererReady && launcherVisible) return "";
        if (rendererReady && screen is not ArenaGameStartScreenV01.SplashRobeSkipped
            and not ArenaGameStartScreenV01.SplashRobe
            and not ArenaGameStartScreenV01.SplashMenuSilence) return "";
        if (status.Contains("FAILED", StringComparison.OrdinalIgnoreCase)
            || status.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase))
            return "Loading could not complete.\n" + status;
        if (!rendererReady) return "Preparing interface";
        if (status.StartsWith("RESTORING SAVE", StringComparison.Ordinal))
            return "Loading saved game";
        if (screen == ArenaGameStartScreenV01.SplashMenuSilence) return "Preparing game";
        return "Starting Arena Rebuilt";
    }

    /// <summary>Wait for a painted loading frame before loading data on the main thread.</summary>
    public static IEnumerator AfterPaint(Action operation)
    {
        // Resumes two frames later, so a frame carrying the caption can render before operation
        // blocks the main thread.
        yield return null;
        yield return null;
        operation();
    }

    public static void Draw(string caption)
    {
        var previousDepth = GUI.depth;
        var previousColor = GUI.color;
        try
        {
            // Lower depth draws on top, placing the overlay above other GUI.
            GUI.depth = -10000;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Built lazily on first Draw, since GUI.skin is only available during OnGUI.
            captionStyle ??= new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter, wordWrap = true,
            };
            // Height 1080 gives 30; 360 clamps to 16; 2160 clamps to 32.
            captionStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 36f), 16, 32);
            captionStyle.normal.textColor = new Color(0.95f, 0.81f, 0.47f);
            // Cycles 1–3 dots three times per second: t=0.5 gives 1 % 3 = 1, so two dots. Failure
            // captions get none.
            var dots = caption.StartsWith("Loading could not complete.",
                StringComparison.Ordinal)
                ? ""
                : new string('.', 1 + (int)(Time.realtimeSinceStartup * 3f) % 3);
            // At most 720 wide with 16 px margins: a 500-wide screen gives 468.
            float labelWidth = Mathf.Min(Screen.width - 32f, 720f);
            GUI.Label(new Rect((Screen.width - labelWidth) / 2f, Screen.height * 0.45f,
                labelWidth, Screen.height * 0.2f), caption + dots, captionStyle);
        }
        finally
        {
            GUI.depth = previousDepth; GUI.color = previousColor;
        }
    }
}
