using System;

namespace TelviRia
{
    // The ascent attitude DAP's core. Each tick it measures the body rate from the turn of the
    // body axes since the last tick and the attitude error to the target axes, asks for an
    // angular acceleration from a second-order loop (natural frequency Wn, damping Zeta) whose
    // rate demand is capped at WmaxDeg and carries an integral of the error, adds the rate and
    // acceleration feedforward, and solves the torque model (the command columns b0/b1/b2, the
    // zero-command torque T0 and the inertia) for the pitch, roll and yaw commands.
    // Everything is in the body frame ex/ey/ez (pitch, roll, yaw axes): angles in rad, rates in
    // rad/s, torques per unit command as the model gives them.
    public class AscDap
    {
        public double Wn, Zeta, WmaxDeg, Ki;    // rad/s, -, deg/s, 1/s^2 (integral into the rate demand)
        public bool Aff;                        // acceleration feedforward on
        public bool HaveModel;                  // SetModel has given a torque model since arming
        public int Sat;                         // ticks whose command was scaled back into +-1
        public int Ticks;                       // ticks that produced a command
        public V3 E, W, U, T0;                  // error, rate, command (pitch, roll, yaw), zero-command torque
        public double Ixx, Iyy, Izz, Iyz;       // inertia in the body frame, roll-yaw product Iyz

        V3 b0, b1, b2;                          // torque per unit pitch, roll, yaw command
        V3 px, py, pz;                          // the body axes at the last tick
        double tp;                              // the time of the last tick
        V3 ei;                                  // integral of the error, rad s

        // Arming: the body axes and time the first rate is measured from; the integrator,
        // counters and outputs start at zero. The model is kept; the caller clears HaveModel.
        public void Start(V3 ex, V3 ey, V3 ez, double now)
        {
            px = ex; py = ey; pz = ez; tp = now;
            ei = E = W = U = new V3(0, 0, 0);
            Sat = 0; Ticks = 0;
        }

        // The torque model: the columns of torque per unit pitch, roll and yaw command, the
        // torque with no command, and the inertia (Ixx, Iyy, Izz and the roll-yaw product).
        public void SetModel(V3 c0, V3 c1, V3 c2, V3 t0, double ixx, double iyy, double izz, double iyz)
        {
            b0 = c0; b1 = c1; b2 = c2; T0 = t0;
            Ixx = ixx; Iyy = iyy; Izz = izz; Iyz = iyz;
            HaveModel = true;
        }

        // One step. ex/ey/ez are the body axes now, er/et/en the target's; wff and aff are the
        // feedforward rate and acceleration and eff an error offset, all world vectors. c is the
        // pitch, roll and yaw command. Returns false when no new command was made: no time has
        // passed since the last tick (c holds the last command) or there is no model yet (c zero).
        public bool Tick(V3 ex, V3 ey, V3 ez, double now, V3 er, V3 et, V3 en,
                         V3 wff, V3 eff, V3 aff, out V3 c)
        {
            c = U;
            double dt = now - tp;
            if (!(dt > 0)) return false;
            // The turn since the last tick: half the sum of old x new over the three axes is
            // sin(angle) about the turn axis.
            V3 tw = Mul(Add(Add(Cross(px, ex), Cross(py, ey)), Cross(pz, ez)), 0.5);
            W = Body(Mul(Rv(tw, (V3.Dot(px, ex) + V3.Dot(py, ey) + V3.Dot(pz, ez) - 1) * 0.5), 1.0 / dt), ex, ey, ez);
            px = ex; py = ey; pz = ez; tp = now;
            // The error is the rotation that takes the body axes onto the target's.
            V3 te = Mul(Add(Add(Cross(ex, er), Cross(ey, et)), Cross(ez, en)), 0.5);
            E = Body(Add(Rv(te, (V3.Dot(ex, er) + V3.Dot(ey, et) + V3.Dot(ez, en) - 1) * 0.5), eff), ex, ey, ez);
            if (!HaveModel) { U = new V3(0, 0, 0); c = U; return false; }
            Ticks++;
            // Rate demand: Wn/(2 zeta) of the error plus the integral, capped at WmaxDeg keeping
            // its direction, then the feedforward rate. The rate loop's gain 2 zeta Wn makes the
            // uncapped loop s^2 + 2 zeta Wn s + Wn^2.
            double kd = 2.0 * Zeta * Wn, kp = kd > 0 ? Wn * Wn / kd : 0.0;
            V3 wd = Add(Mul(E, kp), Mul(ei, Ki));
            double wm = WmaxDeg * Math.PI / 180.0, wl = Math.Sqrt(V3.Dot(wd, wd));
            bool capped = wl > wm;
            if (capped) wd = Mul(wd, wl > 0 ? wm / wl : 0.0);
            wd = Add(wd, Body(wff, ex, ey, ez));
            V3 al = Mul(Add(wd, -W), kd);
            if (Aff) al = Add(al, Body(aff, ex, ey, ez));
            // The torque wanted, less what the vessel gets with no command, in commands.
            V3 tq = Add(new V3(Ixx * al.x, Iyy * al.y + Iyz * al.z, Iyz * al.y + Izz * al.z), -T0);
            V3 u = Solve(tq);
            double m = Math.Max(Math.Abs(u.x), Math.Max(Math.Abs(u.y), Math.Abs(u.z)));
            bool sat = m > 1.0;
            // Scaled as a whole, so the torque keeps its direction.
            if (sat) { u = Mul(u, 1.0 / m); Sat++; }
            // The integrator holds while the rate demand is capped or the command saturated.
            if (!sat && !capped) ei = Add(ei, Mul(E, dt));
            U = u; c = u;
            return true;
        }

        // The commands whose columns sum to tq. A model with no usable inverse falls back to
        // each axis's own column, and an axis with no authority of its own gets no command.
        V3 Solve(V3 tq)
        {
            V3 c12 = Cross(b1, b2);
            double det = V3.Dot(b0, c12);
            double sc = Len(b0) * Len(b1) * Len(b2);
            if (sc > 0 && Math.Abs(det) > 1e-6 * sc)
                return new V3(V3.Dot(tq, c12) / det, V3.Dot(b0, Cross(tq, b2)) / det,
                              V3.Dot(b0, Cross(b1, tq)) / det);
            return new V3(Math.Abs(b0.x) > 1e-9 ? tq.x / b0.x : 0.0,
                          Math.Abs(b1.y) > 1e-9 ? tq.y / b1.y : 0.0,
                          Math.Abs(b2.z) > 1e-9 ? tq.z / b2.z : 0.0);
        }

        // s = sin(angle) along the axis, co = cos(angle): the rotation vector, angle along the axis.
        static V3 Rv(V3 s, double co)
        {
            double sn = Len(s);
            return sn > 1e-12 ? Mul(s, Math.Atan2(sn, co) / sn) : s;
        }
        static V3 Body(V3 v, V3 ex, V3 ey, V3 ez) { return new V3(V3.Dot(v, ex), V3.Dot(v, ey), V3.Dot(v, ez)); }
        static V3 Add(V3 a, V3 b) { return new V3(a.x + b.x, a.y + b.y, a.z + b.z); }
        static V3 Mul(V3 a, double k) { return new V3(a.x * k, a.y * k, a.z * k); }
        static double Len(V3 a) { return Math.Sqrt(V3.Dot(a, a)); }
        static V3 Cross(V3 a, V3 b)
        {
            return new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }
}
