// Stand-in for kOS's flight-side value types (kOS.Suffixed): Vector.
using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace kOS.Suffixed
{
    [kOS.Safe.Utilities.KOSNomenclature("Vector")]
    public class Vector : Structure
    {
        public double X, Y, Z;
        public Vector(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
            // Only X, Y, Z, MAG and NORMALIZED exist in this stub; kOS's Vector also has others,
            // such as SQRMAGNITUDE and DIRECTION.
            AddSuffix("X", new SetSuffix<ScalarValue>(() => X, v => X = v.GetDoubleValue()));
            AddSuffix("Y", new SetSuffix<ScalarValue>(() => Y, v => Y = v.GetDoubleValue()));
            AddSuffix("Z", new SetSuffix<ScalarValue>(() => Z, v => Z = v.GetDoubleValue()));
            AddSuffix("MAG", new Suffix<ScalarValue>(() => Magnitude()));
            AddSuffix("NORMALIZED", new Suffix<Vector>(() => new Vector(ToVector3D().normalized)));
        }
        public Vector(Vector3d v) : this(v.x, v.y, v.z) { }
        public Vector(UnityEngine.Vector3 v) : this(v.x, v.y, v.z) { }
        public Vector3d ToVector3D() { return new Vector3d(X, Y, Z); }
        public UnityEngine.Vector3 ToVector3() { return new UnityEngine.Vector3((float)X, (float)Y, (float)Z); }
        public double Magnitude() { return ToVector3D().magnitude; }
        public static Vector operator +(Vector a, Vector b) { return new Vector(a.ToVector3D() + b.ToVector3D()); }
        public static Vector operator -(Vector a, Vector b) { return new Vector(a.ToVector3D() - b.ToVector3D()); }
        public static Vector operator *(Vector a, double d) { return new Vector(a.ToVector3D() * d); }
        public override bool Equals(object o) { var v = o as Vector; return v != null && v.X == X && v.Y == Y && v.Z == Z; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode(); }
        public override string ToString()
        {
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            return "V(" + X.ToString(ic) + ", " + Y.ToString(ic) + ", " + Z.ToString(ic) + ")";
        }
    }
}
