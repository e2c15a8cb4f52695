using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
// Duplicate copy left out of the build; the built copy is in ArenaClassicCursorPresentationRuntimeV01.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    /// <summary>
    /// Renders the original cursor strips in the nine classic mouse states.
    /// </summary>
    public static class ArenaClassicCursorPresentationRuntimeV01
    {
        public const int SourceTextureWidth = 320;
        public const int SourceTextureHeight = 200;

        private static readonly ArenaClassicCursorFrameDefinitionV01[] Frames =
        {
            new( 146, 44, 13, 9, ArenaClassicCursorPivotV01.TopLeft ),
            new( 196, 46, 9, 13, ArenaClassicCursorPivotV01.Top ),
            new( 235, 43, 13, 9, ArenaClassicCursorPivotV01.TopRight ),
            new( 150, 72, 14, 8, ArenaClassicCursorPivotV01.BottomLeft ),
            new( 194, 73, 12, 12, ArenaClassicCursorPivotV01.Middle ),
            new( 230, 71, 14, 8, ArenaClassicCursorPivotV01.BottomRight ),
            new( 151, 96, 13, 9, ArenaClassicCursorPivotV01.MiddleLeft ),
            new( 197, 97, 9, 13, ArenaClassicCursorPivotV01.Bottom ),
            new( 230, 95, 13, 9, ArenaClassicCursorPivotV01.MiddleRight )
        };

        public static ArenaClassicCursorFrameDefinitionV01 RequireFrame( int frameIndex )
        {
            if ( frameIndex < 0 || frameIndex >= Frames.Length )
                throw new ArgumentOutOfRangeException( nameof( frameIndex ) );
            return Frames[frameIndex];
        }

        public static float UniformScale( ArenaGameplayPresentationGeometryV01 geometry )
        {
            // Uses the smaller axis scale so the cursor keeps its aspect, and never draws below
            // source size.
            return Math.Max( 1f, Math.Min( geometry.ClassicScaleX, geometry.ClassicScaleY ) );
        }

        public static ArenaViewportRectangleV01 ResolveDestination(
            ArenaGameplayPresentationGeometryV01 geometry,
            int frameIndex,
            float pointerX,
            float pointerY )
        {
            var frame = RequireFrame( frameIndex );
            var scale = UniformScale( geometry );
            // Truncates toward zero, and the minimum of 1 keeps the size nonzero. Example: 13 *
            // 2.5 = 32.5 becomes 32.
            var width = Math.Max( 1, (int)(frame.SourceWidth * scale) );
            var height = Math.Max( 1, (int)(frame.SourceHeight * scale) );
            // The offset puts the frame's pivot at the pointer. Example: the Middle pivot with
            // width 24 gives left = pointerX - 12.
            var left = pointerX + PivotXOffset( frame.Pivot, width );
            var top = pointerY + PivotYOffset( frame.Pivot, height );
            return new( left, top, width, height );
        }

        private static int PivotXOffset( ArenaClassicCursorPivotV01 pivot, int width )
        {
            return pivot switch
            {
                ArenaClassicCursorPivotV01.TopLeft or
                ArenaClassicCursorPivotV01.MiddleLeft or
                ArenaClassicCursorPivotV01.BottomLeft => 0,
                ArenaClassicCursorPivotV01.Top or
                ArenaClassicCursorPivotV01.Middle or
                ArenaClassicCursorPivotV01.Bottom => -(width / 2),
                _ => -width
            };
        }

        private static int PivotYOffset( ArenaClassicCursorPivotV01 pivot, int height )
        {
            return pivot switch
            {
                ArenaClassicCursorPivotV01.TopLeft or
                ArenaClassicCursorPivotV01.Top or
                ArenaClassicCursorPivotV01.TopRight => 0,
                ArenaClassicCursorPivotV01.MiddleLeft or
                ArenaClassicCursorPivotV01.Middle or
                ArenaClassicCursorPivotV01.MiddleRight => -(height / 2),
                _ => -height
            };
        }
    }
#endif

    public readonly record struct ArenaClassicDirectionalInputV01(
        float Horizontal,
        float Vertical,
        float Turn,
        int ArrowFrame,
        bool PointerInWorld,
        bool PointerHeld )
    {
        /// <summary>
        /// True while the pointer is held inside the world view.
        /// </summary>
        public bool PointerHasPriority => PointerInWorld && PointerHeld;
    }

    public static class ArenaClassicDirectionalInputRuntimeV01
    {
        public static ArenaClassicDirectionalInputV01 Resolve(
            ArenaGameplayPresentationGeometryV01 geometry,
            float clientX,
            float clientY,
            bool pointerHeld )
        {
            if ( !geometry.TryClientToWorldLogical( clientX, clientY, out var point ) )
            {
                // The frame is -1 outside the world view, and RequireFrame throws for it, so
                // callers must check PointerInWorld before drawing a cursor.
                return new( 0f, 0f, 0f, -1, false, pointerHeld );
            }

            // Splits the logical world view into a 3x3 grid. Example: point (150, 60) gives column
            // 1, row 1, frame 4, the centre cell, which has no case below and so yields no
            // movement.
            var column = point.X < 141f ? 0 : point.X < 179f ? 1 : 2;
            var row = point.Y < 49f ? 0 : point.Y < 119f ? 1 : 2;
            // The row-major index must match the order of the Frames table.
            var frame = row * 3 + column;
            if ( !pointerHeld )
            {
                // Still reports the frame while the pointer is not held, so the matching arrow can
                // be shown without moving.
                return new( 0f, 0f, 0f, frame, true, false );
            }

            float horizontal = 0f;
            float vertical = 0f;
            float turn = 0f;
            switch ( frame )
            {
                case 0:
                    // Forward speed is 1 at the top edge and falls to 0 at y = 49. Example: y =
                    // 24.5 gives 0.5.
                    vertical = Clamp01( 1f - point.Y / 49f );
                    turn = -Clamp01( (141f - point.X) / 141f );
                    break;
                case 1:
                    vertical = Clamp01( 1f - point.Y / 49f );
                    break;
                case 2:
                    vertical = Clamp01( 1f - point.Y / 49f );
                    turn = Clamp01( (point.X - 179f) / 141f );
                    break;
                case 3:
                    // Turning here starts only left of x = 90, not at the cell edge of 141, so x
                    // from 90 to 141 clamps to zero. Example: x = 45 gives turn -0.5.
                    turn = -Clamp01( (90f - point.X) / 90f );
                    break;
                case 5:
                    // Mirrors frame 3: turning starts only right of x = 230.
                    turn = Clamp01( (point.X - 230f) / 90f );
                    break;
                case 6:
                    horizontal = -Clamp01( (141f - point.X) / 141f );
                    break;
                case 7:
                    // Backward speed reaches full at y = 147 and is clamped to 1 below that.
                    // Example: y = 133 gives -0.5.
                    vertical = -Clamp01( (point.Y - 119f) / 28f );
                    break;
                case 8:
                    horizontal = Clamp01( (point.X - 179f) / 141f );
                    break;
            }

            return new( horizontal, vertical, turn, frame, true, true );
        }

        private static float Clamp01( float value ) => Math.Clamp( value, 0f, 1f );
    }

    /// <summary>
    /// Runtime-owned citizen direction answers, looked up by source section.
    /// </summary>
    public static class ArenaOriginalCitizenDirectionsV01
    {
        public static IReadOnlyList<string> RequireSection( int section )
        {
            return ArenaInProcessCitizenDialogueCompilerV01.RequireDirectionSection( section );
        }
    }

    /// <summary>
    /// Original holiday notice lines.
    /// </summary>
    public static class ArenaOriginalHolidayNoticeTextV01
    {
        public static string Require( int sourceIndex )
        {
            return ArenaInProcessCitizenDialogueCompilerV01.RequireHolidayNotice( sourceIndex );
        }
    }
}
