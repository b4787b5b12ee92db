using System;

namespace TelviRia
{
    // The ascent MECO limiter: while the gate is on it scales the main throttle down so the
    // vessel's acceleration stays at ALimit. The main engines' thrust is taken as linear in the
    // throttle: the thrust now at the throttle now, changing by `allowed` (their thrust from
    // zero to full throttle) per unit throttle; the thrust the throttle cannot move (`floor`)
    // comes on top. Thrust in kN, mass in t, acceleration in m/s2, throttle 0..1.
    public class AscMeco
    {
        public double ALimit = 29.41995;        // 3 g
        public bool Gate;                       // on: the limiter may cut; off: it only measures
        public double Floor;                    // the acceleration at zero throttle, m/s2
        public double Cap = 1.0;                // the throttle that gives ALimit
        public double Allowed;                  // the main engines' thrust over the throttle range, kN
        public double ANow;                     // the acceleration now, m/s2
        public bool Limiting;                   // the last step cut the command to Cap
        public bool AtFloor;                    // even zero throttle gives ALimit or more

        // Clears the last step's results. The limit and the gate are settings and stay.
        public void Reset()
        {
            Floor = 0; Cap = 1.0; Allowed = 0; ANow = 0;
            Limiting = false; AtFloor = false;
        }

        // One physics step: cmd the throttle commanded, main the main engines' thrust at their
        // current throttle cur, allowed their thrust span, floor the thrust the throttle cannot
        // move. Returns the throttle to fly: cmd, or Cap while limiting.
        public double Step(double cmd, double main, double cur, double allowed, double floor,
                           double mass, double dt)
        {
            // No step or no mass: nothing new is measured and the last result stands.
            if (!(dt > 0) || !(mass > 0)) return Limiting ? Cap : cmd;
            Allowed = allowed;
            ANow = (main + floor) / mass;
            Floor = (floor + Math.Max(0.0, main - allowed * cur)) / mass;
            double cap;
            if (allowed > 1e-6) cap = cur + (ALimit * mass - floor - main) / allowed;
            else cap = ANow > ALimit ? 0.0 : 1.0;   // the throttle moves nothing
            Cap = Math.Max(0.0, Math.Min(1.0, cap));
            AtFloor = Floor >= ALimit;
            Limiting = Gate && cmd > Cap;
            return Limiting ? Cap : cmd;
        }
    }
}
