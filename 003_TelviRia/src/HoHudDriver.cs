using UnityEngine;

namespace TelviRia
{
    // Drives the hand-off HUD coast: one HhFrame a rendered frame, on the object HhArm makes.
    // HhFrame paces itself and stops when the coast is off.
    public class HoHudDriver : MonoBehaviour
    {
        void Update()
        {
            BratenoAddon.HhFrame();
        }
    }
}
