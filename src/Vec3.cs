/*
 * Plain float vector offering straight-line Euclidean distance and a readable text form.
 */
using System;

namespace Vendetta
{
    /// <summary>Portable 3D vector.</summary>
    public struct Vec3
    {
        public float X, Y, Z;
        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static float Distance(Vec3 a, Vec3 b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Concatenating floats formats them with the current culture, so the decimal separator can
        /// vary by machine.
        /// </summary>
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }
}
