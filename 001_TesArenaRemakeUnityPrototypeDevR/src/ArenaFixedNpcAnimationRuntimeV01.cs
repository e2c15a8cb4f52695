/*
 * Drives a looping sprite animation for a fixed NPC by swapping textures on its own copy of a
 * material. Initialize checks that the record id (the text before any '#') is one of the known
 * records and that the binding's Direction1 array holds exactly the expected number of frames. It
 * also clones the base material and records the sprite's bottom edge. Each Update turns elapsed
 * game time into a 12-per-second tick and wraps it by the frame count. ApplyFrame then sets that
 * frame's texture and resizes the quad, keeping the bottom edge in place. Until Initialize has
 * run, Update does nothing, and OnDestroy frees the cloned material.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Advances a DFA-equivalent fixed NPC sequence at Arena's 12 FPS.</summary>
    [DisallowMultipleComponent]
    public sealed class ArenaFixedNpcAnimationRuntimeV01 : MonoBehaviour
    {
        public const int SourceFramesPerSecond = 12;
        public const int JesterFrameCount = 13;
        public const int WizardFrameCount = 11;

        private MeshRenderer meshRenderer;
        private ArenaPopulationVisualBindingV01 visual;
        private Material runtimeMaterial;
        /// <summary>
        /// Starts at -1 so the first ApplyFrame call always applies, since real frame indices are 0
        /// or more.
        /// </summary>
        private int currentFrame = -1;
        /// <summary>
        /// Local y of the sprite's bottom edge, captured once in Initialize, so that frames of
        /// differing height stay standing on the same line.
        /// </summary>
        private float bottomY;
        private bool fixedSpriteHeight;

        public static bool Supports(string sourceRecordId)
        {
            return ExpectedFrameCount(sourceRecordId) != 0;
        }

        public static bool UsesFixedSpriteHeight(string sourceRecordId)
        {
            // Only the text before the first '#' is compared, so "WIZZ1.DFA#3" matches; a null id
            // becomes empty and matches nothing.
            var record = (sourceRecordId ?? string.Empty).Split(new[] { '#' }, 2, StringSplitOptions.None)[0];
            return string.Equals(record, "WIZZ1.DFA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns 0 for any unrecognized record, which Supports and Initialize both treat as
        /// unsupported.
        /// </summary>
        public static int ExpectedFrameCount(string sourceRecordId)
        {
            var record = (sourceRecordId ?? string.Empty).Split(new[] { '#' }, 2, StringSplitOptions.None)[0];
            if (string.Equals(record, "JSTER1.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return JesterFrameCount;
            }
            if (string.Equals(record, "WIZZ1.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return WizardFrameCount;
            }
            if (string.Equals(record, "PREST1.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return 8;
            }
            if (string.Equals(record, "PREST2.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return 7;
            }
            if (string.Equals(record, "SMITH.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return 10;
            }
            return 0;
        }

        public static int FrameAtSourceTick(long sourceTick, int frameCount)
        {
            if (sourceTick < 0L)
            {
                throw new ArgumentOutOfRangeException("sourceTick");
            }
            if (frameCount <= 0)
            {
                throw new ArgumentOutOfRangeException("frameCount");
            }
            // Wraps the tick into the loop; for example tick 30 with 13 frames gives frame 4.
            return (int)(sourceTick % frameCount);
        }

        public void Initialize(MeshRenderer renderer, ArenaPopulationVisualBindingV01 binding, string sourceRecordId)
        {
            if (renderer == null)
            {
                throw new ArgumentNullException("renderer");
            }

            meshRenderer = renderer;
            visual = binding ?? throw new ArgumentNullException("binding");
            fixedSpriteHeight = UsesFixedSpriteHeight(sourceRecordId);
            var expected = ExpectedFrameCount(sourceRecordId);
            if (expected == 0)
            {
                throw new InvalidOperationException("FIXED_NPC_ANIMATION_SOURCE_UNSUPPORTED:" + sourceRecordId);
            }
            // One texture per frame is required because ApplyFrame uses the frame index directly
            // as an index into Direction1.
            if (visual.Direction1.Length != expected)
            {
                throw new InvalidOperationException(
                    "FIXED_NPC_ANIMATION_FRAME_COUNT_MISMATCH:" + sourceRecordId + ":" + visual.Direction1.Length + ":" + expected);
            }
            if (visual.BaseMaterial == null)
            {
                throw new InvalidOperationException("FIXED_NPC_ANIMATION_MATERIAL_REQUIRED:" + sourceRecordId);
            }
            // A per-object clone, so changing mainTexture each frame leaves the shared base
            // material untouched.
            runtimeMaterial = new Material(visual.BaseMaterial);
            runtimeMaterial.name = visual.BaseMaterial.name + "__" + gameObject.name;
            meshRenderer.material = runtimeMaterial;

            // Assumes the quad is centred on its position: centre y 2 with scale y 1.5 gives a
            // bottom of 1.25.
            bottomY = transform.localPosition.y - transform.localScale.y * 0.5f;
            // Applies the current frame at once, so the object does not show the wrong texture or
            // size until the next Update.
            ApplyFrame(FrameAtSourceTick(SourceTick(), expected));
        }

        private void Update()
        {
            if (visual == null)
            {
                return;
            }
            ApplyFrame(FrameAtSourceTick(SourceTick(), visual.Direction1.Length));
        }

        private static long SourceTick()
        {
            // Elapsed seconds times 12, floored: 2.5 s gives tick 30; the clamp at 0 keeps
            // FrameAtSourceTick from throwing.
            return Math.Max(0L, (long)Math.Floor(Time.timeAsDouble * SourceFramesPerSecond));
        }

        private void ApplyFrame(int frame)
        {
            // An unchanged frame is skipped, so the texture and transform are only rewritten when
            // the tick actually moves to a new frame.
            if (visual == null || runtimeMaterial == null || frame == currentFrame)
            {
                return;
            }
            var texture = visual.Direction1[frame];
            runtimeMaterial.mainTexture = texture;
            var width = ArenaPopulationVisualGeometryV01.Width(texture, visual);
            // For the fixed-height record, height is pixel height / 128 times WorldScale: a 64 px
            // texture at WorldScale 2 gives 1.
            var height = fixedSpriteHeight
                ? texture.height / 128f * visual.WorldScale
                : ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, visual);
            transform.localScale = new Vector3(width, height, 1f);
            var position = transform.localPosition;
            // Re-centres on the stored bottom edge: bottomY 1.25 and height 1 put the centre at
            // 1.75.
            transform.localPosition = new Vector3(position.x, bottomY + height * 0.5f, position.z);
            currentFrame = frame;
        }

        private void OnDestroy()
        {
            if (runtimeMaterial == null)
            {
                return;
            }
            // Only the clone made in Initialize is destroyed here; the base material stays with
            // the binding.
            Destroy(runtimeMaterial);
            runtimeMaterial = null;
        }
    }
}
