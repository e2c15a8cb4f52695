using System;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Chooses the music context for an audio context: the first of the validated registry's
    /// context rules whose map family prefix, combat and weather conditions all hold. Rules marked
    /// as settlement jingles answer the jingle question, the others the ambient one; no match
    /// answers "" (silence / no jingle).
    /// </summary>
    public static class ArenaOriginalAudioContextRuntimeV01
    {
        public static string ResolveMusicContext(ArenaOriginalAudioContextV01 context) => Resolve(context, false);

        public static string ResolveSettlementJingleContext(ArenaOriginalAudioContextV01 context) => Resolve(context, true);

        private static string Resolve(ArenaOriginalAudioContextV01 context, bool jingle)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var registry = ArenaOriginalAudioRegistryV01.Current;
            if (registry == null) return "";
            string family = context.MapFamily ?? "";
            foreach (var rule in registry.ContextRules)
            {
                if (rule == null || rule.SettlementJingle != jingle) continue;
                if (!family.StartsWith(rule.MapFamilyPrefix ?? "", StringComparison.Ordinal)) continue;
                if (rule.HostileCombat.HasValue && rule.HostileCombat.Value != context.HostileCombat) continue;
                if (!string.IsNullOrEmpty(rule.Weather)
                    && !string.Equals(rule.Weather, context.WeatherVisual.ToString(), StringComparison.Ordinal)) continue;
                return rule.ContextId ?? "";
            }
            return "";
        }
    }
}
