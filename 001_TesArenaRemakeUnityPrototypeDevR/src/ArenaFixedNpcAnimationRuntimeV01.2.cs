/*
 * Plays a looping frame animation on a fixed NPC billboard whose source record id names one of two
 * supported files. Initialize checks that the binding's Direction1 frames match the count expected
 * for that file and that a base material exists, then clones the material for this object, records
 * the quad's bottom line and shows the current frame. Update derives a tick from game time at
 * SourceFramesPerSecond and wraps it by the frame count, so every instance takes its phase from
 * the same clock. ApplyFrame swaps the texture and resizes the quad with its bottom kept in place,
 * and OnDestroy destroys the cloned material.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaFixedNpcAnimationRuntimeV01 : MonoBehaviour
    {
        public const int SourceFramesPerSecond = 12;
        public const int JesterFrameCount = 13;
        public const int WizardFrameCount = 11;
        private MeshRenderer meshRenderer;
        private ArenaPopulationVisualBindingV01 visual;
        private Material runtimeMaterial;
        private float bottomY;
        private int currentFrame = -1;

        public static bool Supports(string sourceRecordId) =>
            ExpectedFrameCount(sourceRecordId) > 0;

        public static int ExpectedFrameCount(string sourceRecordId)
        {
            // Only the text before the first '#' is compared, ignoring case; null becomes empty
            // and matches neither name, so it returns 0. For example, "jster1.dfa#3" gives 13.
            var file = (sourceRecordId ?? string.Empty).Split('#')[0];
            if (string.Equals(file, "JSTER1.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return JesterFrameCount;
            }
            if (string.Equals(file, "WIZZ1.DFA", StringComparison.OrdinalIgnoreCase))
            {
                return WizardFrameCount;
            }
            return 0;
        }

        public static int FrameAtSourceTick(long sourceTick, int frameCount)
        {
            if (sourceTick < 0) { throw new ArgumentOutOfRangeException(nameof(sourceTick)); }
            if (frameCount <= 0) { throw new ArgumentOutOfRangeException(nameof(frameCount)); }
            // A tick of 27 with 13 frames gives frame 1.
            return (int)(sourceTick % frameCount);
        }

        public void Initialize(
            MeshRenderer renderer,
            ArenaPopulationVisualBindingV01 binding,
            string sourceRecordId)
        {
            if (renderer == null) { throw new ArgumentNullException(nameof(renderer)); }
            meshRenderer = renderer;
            visual = binding ?? throw new ArgumentNullException(nameof(binding));
            var expectedFrames = ExpectedFrameCount(sourceRecordId);
            if (expectedFrames == 0)
            {
                throw new InvalidOperationException(
                    "FIXED_NPC_ANIMATION_SOURCE_UNSUPPORTED:" + sourceRecordId);
            }
            // Update later takes the frame count from Direction1.Length, and this check makes it
            // equal to expectedFrames.
            if (visual.Direction1.Length != expectedFrames)
            {
                throw new InvalidOperationException(
                    "FIXED_NPC_ANIMATION_FRAME_COUNT_MISMATCH:" + sourceRecordId
                    + ":" + visual.Direction1.Length
                    + ":" + expectedFrames);
            }
            if (visual.BaseMaterial == null)
            {
                throw new InvalidOperationException(
                    "FIXED_NPC_ANIMATION_MATERIAL_REQUIRED:" + sourceRecordId);
            }

            // Each instance gets its own copy, so setting mainTexture changes only this renderer.
            // OnDestroy frees the copy.
            runtimeMaterial = new Material(visual.BaseMaterial)
            {
                name = visual.BaseMaterial.name + "__" + gameObject.name
            };
            meshRenderer.material = runtimeMaterial;
            // The bottom line is the centre minus half the current height. With y 1 and scale y 2,
            // bottomY is 0, and a later frame of height 3 is centred at 1.5.
            bottomY = transform.localPosition.y - transform.localScale.y * 0.5f;
            // Shows the right frame at once instead of waiting for the first Update.
            ApplyFrame(FrameAtSourceTick(SourceTick(), expectedFrames));
        }

        private void Update()
        {
            // Before Initialize has run, visual is null and nothing is drawn or resized.
            if (visual == null) { return; }
            ApplyFrame(FrameAtSourceTick(
                SourceTick(),
                visual.Direction1.Length));
        }

        private static long SourceTick()
        {
            // At 2.3 seconds this is floor(27.6) = 27. The clamp keeps the tick at zero or above,
            // because FrameAtSourceTick throws on negative ticks.
            return Math.Max(0L, (long)Math.Floor(
                Time.timeAsDouble * SourceFramesPerSecond));
        }

        private void ApplyFrame(int frame)
        {
            // currentFrame starts at -1, so the first call always applies. Later calls only do
            // work when the tick has moved to a new frame.
            if (visual == null || runtimeMaterial == null || frame == currentFrame)
            {
                return;
            }
            var texture = visual.Direction1[frame];
            runtimeMaterial.mainTexture = texture;
            var width = ArenaPopulationVisualGeometryV01.Width(texture, visual);
            var height = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, visual);
            transform.localScale = new Vector3(width, height, 1f);
            var position = transform.localPosition;
            transform.localPosition = new Vector3(
                position.x,
                bottomY + height * 0.5f,
                position.z);
            currentFrame = frame;
        }

        private void OnDestroy()
        {
            // This also covers a component that was never initialized.
            if (runtimeMaterial == null) { return; }
            Destroy(runtimeMaterial);
            runtimeMaterial = null;
        }
    }
}
