using System;
using System.Reflection;
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace TelviRia {
// The main flight camera's near clip plane on request: while a request is
// active it is set every frame, and once the request stops (or its owner is
// gone) FlightCamera's camera00DefaultNearClipPlane and the camera's near clip
// go back to what they were.
public static class EeNear {
    /// <summary>
    /// The field may be missing. When DefF is null, the default is never written and orig stays the
    /// live near clip.
    /// </summary>
    static readonly FieldInfo DefF = typeof(FlightCamera).GetField("camera00DefaultNearClipPlane",
        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
    static bool held = false;
    static float orig = 0f;
    static bool refused = false;

    public static float Want {
        get { return EeNearState.Want; }
        set { if (value <= 0f) EeNearState.Reset(); else EeNearState.Want = value; }
    }

    static void Log(string s) { Debug.Log("[BratenoEeNear] " + s); }

    // ASK BratenoEe's camera near.
    public static float Ask(double m, BratenoSndOwner own = null) {
        return EeNearState.Ask(m, own);
    }

    public static void Apply(Camera c) {
        // Apply runs on every camera's cull, so it returns early when nothing is asked and nothing
        // is held.
        if (Want <= 0f && !held) return;
        FlightCamera f = FlightCamera.fetch;
        if (f == null || c == null || c != f.mainCamera) return;   // only moves the main one
        // Poll can zero Want, so it runs before Want is read. This is how a gone owner ends a
        // request.
        EeNearState.Poll();                       // owner gone: nothing asked any more
        if (Want > 0f) {
            if (!held) {                          // first frame of it
                float cur = c.nearClipPlane;
                // A near clip above 5 m is left alone. The refusal is logged once until Reset and
                // rechecked every frame.
                if (cur > 5f) {                   // already taken by something
                    if (!refused) { refused = true;
                        Log("refused: the main flight camera's near clip is " + cur.ToString("F3")
                            + " m, not the near camera's"); }
                    return; }
                orig = cur;
                // The stock default field is preferred over the live value, so releasing goes back
                // to the default.
                try { if (DefF != null) orig = Convert.ToSingle(DefF.GetValue(f)); }
                catch (Exception) { orig = cur; }
                held = true;
                Log("EE CAM near clip " + cur.ToString("F3") + " -> " + Want.ToString("F3") + " m (camera '"
                    + c.name + "', stock default " + orig.ToString("F3") + " m, field "
                    + (DefF != null ? "found" : "missing") + ")");
            }
            // The stock default is kept equal to Want. The tolerance skips the write when it
            // already matches.
            try { if (DefF != null && Math.Abs(Convert.ToSingle(DefF.GetValue(f)) - Want) > 1e-6f)
                      DefF.SetValue(f, Convert.ChangeType(Want, DefF.FieldType)); }
            catch (Exception) { }
            if (c.nearClipPlane != Want) c.nearClipPlane = Want;   // once per change
        } else if (held) {
            held = false;
            try { if (DefF != null) DefF.SetValue(f, Convert.ChangeType(orig, DefF.FieldType)); }
            catch (Exception) { }
            c.nearClipPlane = orig;               // request over: back to stock
            Log("EE CAM near clip back to " + orig.ToString("F3") + " m");
        }
    }

    public static void Reset() { Want = 0f; held = false; refused = false; }
}

// Wires the camera callback for the life of the flight scene, clears the
// near clip on leaving it, and draws a crosshair in the middle of the screen
// while enabled.
[KSPAddon(KSPAddon.Startup.Flight, false)]
public class EeCrossGui : MonoBehaviour {
    void Awake() { EeCross.On = false; EeNear.Reset(); }
    void Start() {
        try { GameEvents.onVesselChange.Add(OnVesselChange); } catch (Exception) { }
        // onPreCull fires for every camera, which is why Apply checks for the main one.
        try { Camera.onPreCull += EeNear.Apply; } catch (Exception) { }
    }
    void OnDestroy() {
        EeCross.On = false;
        try { Camera.onPreCull -= EeNear.Apply; } catch (Exception) { }
        EeNear.Reset();
        try { GameEvents.onVesselChange.Remove(OnVesselChange); } catch (Exception) { }
    }
    /// <summary>
    /// Switching vessel drops both the crosshair and the near-clip request.
    /// </summary>
    void OnVesselChange(Vessel v) { EeCross.On = false; EeNear.Want = 0f; }

    void OnGUI() {
        try {
            if (!EeCross.On) return;
            // OnGUI also runs for layout and input events, so drawing happens only on Repaint.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // Example: at 1920 px wide, each arm is 192 px long and 2 px thick, centred on the
            // screen.
            float L = Screen.width * 0.1f, cx = Screen.width / 2f, cy = Screen.height / 2f;   // 10% of the width
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(cx - L / 2f, cy - 1f, L, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx - 1f, cy - L / 2f, 2f, L), Texture2D.whiteTexture);
        } catch (Exception) { }
    }
}
}
