// Stand-in for the Unity engine (not Unity's code): UnityEngine.RectInt. An integer rectangle (x, y = minimum corner;
// xMax/yMax exclusive in Contains), as Unity defines it.
using System;

namespace UnityEngine
{
    public struct RectInt : IEquatable<RectInt>
    {
        private int m_XMin;
        private int m_YMin;
        private int m_Width;
        private int m_Height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            m_XMin = xMin;
            m_YMin = yMin;
            m_Width = width;
            m_Height = height;
        }

        public RectInt(Vector2Int position, Vector2Int size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public static RectInt MinMaxRect(int minX, int minY, int maxX, int maxY) => new RectInt(minX, minY, maxX - minX, maxY - minY);

        public int x { get => m_XMin; set => m_XMin = value; }
        public int y { get => m_YMin; set => m_YMin = value; }
        public int width { get => m_Width; set => m_Width = value; }
        public int height { get => m_Height; set => m_Height = value; }

        /// <summary>
        /// These bounds are read-only here; Unity's RectInt also has setters for xMin, yMin, xMax
        /// and yMax, and for position and size.
        /// </summary>
        public int xMin => Math.Min(m_XMin, m_XMin + m_Width);
        public int yMin => Math.Min(m_YMin, m_YMin + m_Height);
        public int xMax => Math.Max(m_XMin, m_XMin + m_Width);
        public int yMax => Math.Max(m_YMin, m_YMin + m_Height);

        public Vector2 center => new Vector2(x + m_Width / 2f, y + m_Height / 2f);
        public Vector2Int position => new Vector2Int(m_XMin, m_YMin);
        public Vector2Int size => new Vector2Int(m_Width, m_Height);
        public Vector2Int min => new Vector2Int(xMin, yMin);
        public Vector2Int max => new Vector2Int(xMax, yMax);

        public bool Contains(Vector2Int position) =>
            position.x >= xMin && position.y >= yMin && position.x < xMax && position.y < yMax;

        public bool Overlaps(RectInt other) =>
            other.xMin < xMax && other.xMax > xMin && other.yMin < yMax && other.yMax > yMin;

        public static bool operator ==(RectInt lhs, RectInt rhs) => lhs.Equals(rhs);
        public static bool operator !=(RectInt lhs, RectInt rhs) => !lhs.Equals(rhs);

        public bool Equals(RectInt other) =>
            m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;

        public override bool Equals(object other) => other is RectInt r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);
        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
