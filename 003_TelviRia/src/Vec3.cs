using System;

namespace TelviRia
{
    // The plain 3-vector of the guidance and solver code (double precision, no game types),
    // with both the static forms (Vec3.Dot(a, b)) and the instance forms (a.Dot(b)).
    public struct Vec3
    {
        public double X, Y, Z;
        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vec3 Zero { get { return new Vec3(0, 0, 0); } }
        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator -(Vec3 a) { return new Vec3(-a.X, -a.Y, -a.Z); }
        public static Vec3 operator *(Vec3 a, double k) { return new Vec3(a.X * k, a.Y * k, a.Z * k); }
        public static Vec3 operator *(double k, Vec3 a) { return a * k; }
        public static double Dot(Vec3 a, Vec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static Vec3 Cross(Vec3 a, Vec3 b) { return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
        public double Dot(Vec3 b) { return Dot(this, b); }
        public Vec3 Cross(Vec3 b) { return Cross(this, b); }
        public double SqrMag { get { return X * X + Y * Y + Z * Z; } }
        public double Mag { get { return Math.Sqrt(SqrMag); } }
        /// <summary>The unit vector along this one; the zero vector stays zero.</summary>
        public Vec3 Normalized { get { double m = Mag; return m > 0 ? this * (1.0 / m) : Zero; } }
        public double this[int i] { get { return i == 0 ? X : (i == 1 ? Y : Z); } }
    }
}
