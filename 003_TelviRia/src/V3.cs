namespace TelviRia
{
    // The ascent DAP's plain 3-vector (lower-case components, as the game's Vector3d).
    public struct V3
    {
        public double x, y, z;
        public V3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static V3 operator -(V3 a) { return new V3(-a.x, -a.y, -a.z); }
        public static double Dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    }
}
