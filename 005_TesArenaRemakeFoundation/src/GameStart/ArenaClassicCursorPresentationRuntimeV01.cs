/*
 * Turns a cursor frame index and pointer position into an on-screen rectangle. Nine frames are
 * sub-rectangles of a 320x200 source texture, and each has a pivot naming which point of the
 * cursor sits on the pointer. ResolveDestination looks up the frame, scales its size by one
 * uniform factor, then shifts the rectangle so the pivot lands on the pointer.
 */
using System;

namespace TesArenaRemake.Foundation.GameStart
{
    public static class ArenaClassicCursorPresentationRuntimeV01
    {
        public const int SourceTextureWidth = 320;
        public const int SourceTextureHeight = 200;

        /// <summary>
        /// The frame index is the position in this array, so reordering entries changes which
        /// cursor each index draws.
        /// </summary>
        private static readonly ArenaClassicCursorFrameDefinitionV01[] Frames =
        {
            new ArenaClassicCursorFrameDefinitionV01(146, 44, 13, 9, ArenaClassicCursorPivotV01.TopLeft),
            new ArenaClassicCursorFrameDefinitionV01(196, 46, 9, 13, ArenaClassicCursorPivotV01.Top),
            new ArenaClassicCursorFrameDefinitionV01(235, 43, 13, 9, ArenaClassicCursorPivotV01.TopRight),
            new ArenaClassicCursorFrameDefinitionV01(150, 72, 14, 8, ArenaClassicCursorPivotV01.BottomLeft),
            new ArenaClassicCursorFrameDefinitionV01(194, 73, 12, 12, ArenaClassicCursorPivotV01.Middle),
            new ArenaClassicCursorFrameDefinitionV01(230, 71, 14, 8, ArenaClassicCursorPivotV01.BottomRight),
            new ArenaClassicCursorFrameDefinitionV01(151, 96, 13, 9, ArenaClassicCursorPivotV01.MiddleLeft),
            new ArenaClassicCursorFrameDefinitionV01(197, 97, 9, 13, ArenaClassicCursorPivotV01.Bottom),
            new ArenaClassicCursorFrameDefinitionV01(230, 95, 13, 9, ArenaClassicCursorPivotV01.MiddleRight)
        };

        public static ArenaClassicCursorFrameDefinitionV01 RequireFrame(int frameIndex)
        {
            // The unsigned cast turns a negative index into a huge value (-1 becomes 4294967295),
            // so one comparison rejects values below zero and past the end.
            if ((uint)frameIndex >= (uint)Frames.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(frameIndex));
            }
            return Frames[frameIndex];
        }

        public static float UniformScale(ArenaGameplayPresentationGeometryV01 geometry)
        {
            // Using the smaller axis scale keeps the cursor's aspect ratio, and the floor of 1
            // stops it from being drawn smaller than its source size. For example, scales 2.5 and
            // 3 give 2.5.
            return Math.Max(1.0f, Math.Min(geometry.ClassicScaleX, geometry.ClassicScaleY));
        }

        public static ArenaViewportRectangleV01 ResolveDestination(
            ArenaGameplayPresentationGeometryV01 geometry,
            int frameIndex,
            float pointerX,
            float pointerY)
        {
            ArenaClassicCursorFrameDefinitionV01 frame = RequireFrame(frameIndex);
            float scale = UniformScale(geometry);
            // The cast truncates, so 13 * 2.5 = 32.5 becomes 32. The Max keeps each side at least
            // one pixel.
            int width = Math.Max(1, (int)(frame.SourceWidth * scale));
            int height = Math.Max(1, (int)(frame.SourceHeight * scale));
            // Offsets use the scaled size, so the pivot stays on the pointer at any scale.
            float xOffset = PivotXOffset(frame.Pivot, width);
            float yOffset = PivotYOffset(frame.Pivot, height);
            return new ArenaViewportRectangleV01(pointerX + xOffset, pointerY + yOffset, width, height);
        }

        private static int PivotXOffset(ArenaClassicCursorPivotV01 pivot, int width)
        {
            switch (pivot)
            {
                case ArenaClassicCursorPivotV01.TopLeft:
                case ArenaClassicCursorPivotV01.MiddleLeft:
                case ArenaClassicCursorPivotV01.BottomLeft:
                    return 0;
                case ArenaClassicCursorPivotV01.Top:
                case ArenaClassicCursorPivotV01.Middle:
                case ArenaClassicCursorPivotV01.Bottom:
                    // Integer division rounds toward zero, so an odd width of 23 gives -11.
                    return -(width / 2);
                default:
                    // Every other pivot, including the right column, ends the rectangle exactly at
                    // the pointer.
                    return -width;
            }
        }

        private static int PivotYOffset(ArenaClassicCursorPivotV01 pivot, int height)
        {
            switch (pivot)
            {
                case ArenaClassicCursorPivotV01.TopLeft:
                case ArenaClassicCursorPivotV01.Top:
                case ArenaClassicCursorPivotV01.TopRight:
                    return 0;
                case ArenaClassicCursorPivotV01.MiddleLeft:
                case ArenaClassicCursorPivotV01.Middle:
                case ArenaClassicCursorPivotV01.MiddleRight:
                    return -(height / 2);
                default:
                    // Bottom-row pivots and any other value put the rectangle's lower edge on the
                    // pointer.
                    return -height;
            }
        }
    }
}
