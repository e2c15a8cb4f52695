using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// What a product spell cast did: the effect resolution, the magicka it cost, how many
    /// recipients it reached, the summed direct health change, and a code for the status line.
    /// A cast is accepted unless its resolution is a refusal or failure.
    /// </summary>
    public sealed class ArenaProductSpellCastOutcomeV02
    {
        public ArenaEffectResolutionV01 Resolution { get; }
        public int MagickaCost { get; }
        public int RecipientCount { get; }
        public int DirectHealthDelta { get; }
        public string Code { get; }

        public ArenaProductSpellCastOutcomeV02(
            ArenaEffectResolutionV01 resolution,
            int magickaCost,
            int recipientCount,
            int directHealthDelta,
            string code)
        {
            Resolution = resolution;
            MagickaCost = magickaCost;
            RecipientCount = recipientCount;
            DirectHealthDelta = directHealthDelta;
            Code = code ?? "";
        }

        public bool Accepted
        {
            get
            {
                string name = Resolution.ToString();
                return !name.StartsWith("Reject", StringComparison.Ordinal)
                    && !name.StartsWith("Fail", StringComparison.Ordinal)
                    && !name.StartsWith("Malformed", StringComparison.Ordinal)
                    && !name.StartsWith("Insufficient", StringComparison.Ordinal);
            }
        }
    }
}
