using System;

namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Position or direction in the combat scenario's space (arena units, Y up).
    /// </summary>
    public readonly struct CombatVector3
    {
        public CombatVector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static double Distance(CombatVector3 a, CombatVector3 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Dot product of the normalised forward vector and the normalised direction from the
        /// position to the target: 1 when the target is straight ahead. A zero-length forward or a
        /// target on the position gives 0.
        /// </summary>
        public static double FacingDot(CombatVector3 position, CombatVector3 forward, CombatVector3 target)
        {
            double tx = target.X - position.X, ty = target.Y - position.Y, tz = target.Z - position.Z;
            double targetLength = Math.Sqrt(tx * tx + ty * ty + tz * tz);
            double forwardLength = Math.Sqrt(forward.X * forward.X + forward.Y * forward.Y + forward.Z * forward.Z);
            if (targetLength <= 0 || forwardLength <= 0) return 0;
            return (tx * forward.X + ty * forward.Y + tz * forward.Z) / (targetLength * forwardLength);
        }
    }
}
