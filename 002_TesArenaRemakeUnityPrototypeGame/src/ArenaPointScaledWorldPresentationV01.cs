/*
 * Renders the attached camera's image through a small texture so it looks pixelated. Each render,
 * OnRenderImage point-samples the source down to the configured raster (320 by 200 unless
 * Configure sets another size), then point-samples it up to the destination, restoring changed
 * state afterwards.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    // Post-presentation step for the Camera this component is attached to.
    // The camera image is point-sampled down to a fixed raster and then
    // point-blitted to the destination, giving a pixelated presentation.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class ArenaPointScaledWorldPresentationV01 : MonoBehaviour
    {
        private int rasterWidth = 320;
        private int rasterHeight = 200;

        public void Configure(int width, int height)
        {
            // Zero or negative input becomes 1, so the raster texture never gets an empty size.
            rasterWidth = Mathf.Max(1, width);
            rasterHeight = Mathf.Max(1, height);
        }

        private void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            RenderTextureDescriptor rasterDescriptor = source.descriptor;
            // Min stops the raster exceeding the source; a 256-wide source with raster width 320
            // gives 256.
            rasterDescriptor.width = Mathf.Min(rasterWidth, source.width);
            rasterDescriptor.height = Mathf.Min(rasterHeight, source.height);
            // The copied source descriptor loses depth, MSAA and mips, leaving a plain color
            // target.
            rasterDescriptor.depthBufferBits = 0;
            rasterDescriptor.msaaSamples = 1;
            rasterDescriptor.bindMS = false;
            rasterDescriptor.useMipMap = false;
            rasterDescriptor.autoGenerateMips = false;
            rasterDescriptor.enableRandomWrite = false;
            rasterDescriptor.useDynamicScale = false;

            RenderTexture raster = RenderTexture.GetTemporary(rasterDescriptor);
            FilterMode sourceMode = source.filterMode;
            bool vanillaSrgbWrite = GL.sRGBWrite;
            try
            {
                source.filterMode = FilterMode.Point;
                raster.filterMode = FilterMode.Point;
                raster.wrapMode = TextureWrapMode.Clamp;

                bool linearColorSpace = QualitySettings.activeColorSpace == ColorSpace.Linear;
                // In linear space, sRGB conversion on write happens only for sRGB targets.
                GL.sRGBWrite = linearColorSpace && raster.sRGB;
                Graphics.Blit(source, raster);

                // A null destination is treated as sRGB.
                GL.sRGBWrite = linearColorSpace && (destination == null || destination.sRGB);
                Graphics.Blit(raster, destination);
            }
            finally
            {
                source.filterMode = sourceMode;
                GL.sRGBWrite = vanillaSrgbWrite;
                // Runs even if a blit throws, so the temporary texture is always released.
                RenderTexture.ReleaseTemporary(raster);
            }
        }
    }
}
