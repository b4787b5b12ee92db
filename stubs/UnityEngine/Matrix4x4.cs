// Stand-in for Unity's 4x4 transform matrix (Matrix4x4): the identity and a scale, as GUI.matrix
// takes them; the elements are real.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity { get { return Scale(new Vector3(1f, 1f, 1f)); } }

        public static Matrix4x4 Scale(Vector3 v)
        {
            return new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };
        }
    }
}
