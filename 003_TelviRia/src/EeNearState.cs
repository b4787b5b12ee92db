using System;
using UnityEngine;
using kOS.Safe.Encapsulation;

namespace TelviRia {

// Front-end-neutral near-clip request state for Essen Eyes. The process owns
// the cleanup policy; the GUI object only applies this state to the camera.
public static class EeNearState {
    public static float Want = 0f;
    static BratenoSndOwner owner = null;

    public static float Ask(double m, BratenoSndOwner own) {
        if (double.IsNaN(m) || m <= 0d) { Want = 0f; owner = null; }
        else {
            // Clamped to 0.005–1 m, so 3 becomes 1 and 0.001 becomes 0.005. NaN, zero or a
            // negative value clears the request and its owner.
            Want = (float)Math.Max(0.005, Math.Min(1.0, m));
            owner = own;
            if (own != null) own.Stamp();
        }
        return Want;
    }

    public static void StopOwned(BratenoSndOwner own) {
        // Only the current owner can stop the request. A request since taken by another owner is
        // left untouched.
        if (own != null && owner != null && object.ReferenceEquals(owner, own)) {
            Want = 0f; owner = null;
        }
    }

    public static bool Poll() {
        if (owner != null && owner.Gone()) { Want = 0f; owner = null; return true; }
        return false;
    }

    public static void Reset() { Want = 0f; owner = null; }
}
}
