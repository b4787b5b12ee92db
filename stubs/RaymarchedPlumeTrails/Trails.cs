// Stand-in for the RaymarchedPlumeTrails mod: its two trail types, each drawing with a static
// cube mesh that stays null until something fills it.
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    public class CapsuleTrail : MonoBehaviour
    {
        static Mesh cubeMesh;
    }

    public class FluidBlast : MonoBehaviour
    {
        static Mesh cubeMesh;
    }
}
