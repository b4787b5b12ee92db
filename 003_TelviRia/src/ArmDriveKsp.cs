/*
 * Drives a root-to-leaf chain of robotic hinge and rotation servos on the active vessel from a kOS
 * script. Start checks the parts, replaces any running drive and attaches one component. That
 * component's Init copies each servo's limits, lock state and starting angle into an ArmDriveCore
 * and saves the traverse speed and damping for later. Each physics tick FixedUpdate checks the arm
 * still exists, follows lock changes, advances the core, can damp the arm's bodies against the
 * vessel's reference body, and writes targets to free servos. Alive must keep being called, or the
 * drive brings its rates to rest and Release restores the servos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Expansions.Serenity;
using KSP.UI.Screens;

namespace TelviRia
{
    /// <summary>
    /// Only one instance is driven at a time: Live points at it, and the FixedUpdate of any other
    /// instance returns at once.
    /// </summary>
    public class ArmDriveKsp : MonoBehaviour
    {
        public const int WATCH = 50;    // physics ticks without a kOS call before the watchdog

        /// <summary>
        /// Public, non-public and instance members; Fld and Bind add DeclaredOnly and walk the base
        /// types themselves.
        /// </summary>
        private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance;

        public ArmDriveKsp() { }
        /// <summary>
        /// LastWhy keeps the reason given to the most recent Release on any instance, and Why keeps
        /// the reason for this one; both stay "" until a Release.
        /// </summary>
        public static string LastWhy = "";
        public string Why = "";

        // Mount damping: each arm body is dragged toward the rigid motion of the
        // vessel's reference body, the slip capped, and the reaction applied to
        // the reference body.
        public double MountG = 4.0;     // 0 off, >0 on
        public const double MountDvMax = 0.5; // cap on the slip each body is corrected for, m/s

        /// <summary>
        /// S, P, Inert, Spring, Damper and the private arrays below are parallel: index i is the
        /// same joint in each, root first, and all have the length passed to Init.
        /// </summary>
        public BaseServo[] S;
        public double[] Inert;
        public double[] Spring;
        public double[] Damper;      // the joint drive's position damper
        public Vessel V;
        public Part[] P;              // which part of V owns each servo
        /// <summary>
        /// The traverse speed and damping each servo had at Init; Release puts both back, and Damp
        /// with zeta at or below 0 puts the damping back.
        /// </summary>
        private float[] trav0;
        private float[] damp0;
        /// <summary>
        /// The traverse speed written with every target: the servo's upper limit, but at least 1,
        /// so a limit of 0.5 gives 1.
        /// </summary>
        private float[] travMax;
        public int Idle;             // physics ticks since the last Alive
        /// <summary>
        /// Counts only unpacked ticks; MountDamp rescans the arm's bodies whenever Ticks % WATCH is
        /// 1, that is on ticks 1, 51, 101 and so on.
        /// </summary>
        public int Ticks;
        /// <summary>
        /// Set once Idle passes WATCH and cleared by Alive; while it is set, mount damping is off
        /// and the drive waits for rest before letting go.
        /// </summary>
        public bool Lapsed;
        public static ArmDriveKsp Live;

        public ArmDriveCore C;

        /// <summary>
        /// Reflection handles that Bind fills once; every instance shares them.
        /// </summary>
        private static FieldInfo fJoint, fMovingRb, fMotorOut;
        private static MethodInfo mModify;

        /// <summary>
        /// Walks from t up through its base types with DeclaredOnly, because a NonPublic lookup on
        /// a derived type does not return private fields declared in a base class. Throws if no
        /// level declares n.
        /// </summary>
        private static FieldInfo Fld(Type t, string n)
        {
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(n, ANY | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            throw new MissingFieldException("BaseServo", n);
        }

        /// <summary>
        /// fJoint is assigned last and doubles as the done flag, so a throw partway through leaves
        /// it null and the next Start binds again. Bind must run before JointOf or any use of the
        /// other handles, which is why Start calls it first.
        /// </summary>
        private static void Bind()
        {
            if (fJoint != null) return;
            Type b = typeof(BaseServo);
            fMovingRb = Fld(b, "movingPartRB");
            fMotorOut = Fld(b, "motorOutput");
            // Stops at the first level that declares a parameterless OnModifyServo.
            for (Type t = b; t != null && mModify == null; t = t.BaseType)
                mModify = t.GetMethod("OnModifyServo", ANY | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (mModify == null) throw new MissingMethodException("BaseServo", "OnModifyServo");
            fJoint = Fld(b, "servoJoint");
        }

        // The hinge and the rotation servo each carry their own copy of the
        // fields below; the internals (moving body, joint, modify hook) are
        // reached through reflection.
        private static ModuleRoboticServoHinge H(BaseServo s)
        {
            return s as ModuleRoboticServoHinge;
        }
        private static ModuleRoboticRotationServo R(BaseServo s)
        {
            return s as ModuleRoboticRotationServo;
        }

        /// <summary>
        /// Gives 0 for a servo of neither type; Start only admits hinges and rotation servos.
        /// </summary>
        public static float TargetOf(BaseServo s)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) return a.targetAngle;
            ModuleRoboticRotationServo r = R(s);
            return r != null ? r.targetAngle : 0f;
        }
        private static void SetTarget(BaseServo s, float v)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) { a.targetAngle = v; return; }
            ModuleRoboticRotationServo r = R(s);
            if (r != null) r.targetAngle = v;
        }
        private static float TravOf(BaseServo s)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) return a.traverseVelocity;
            ModuleRoboticRotationServo r = R(s);
            return r != null ? r.traverseVelocity : 0f;
        }
        private static void SetTrav(BaseServo s, float v)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) { a.traverseVelocity = v; return; }
            ModuleRoboticRotationServo r = R(s);
            if (r != null) r.traverseVelocity = v;
        }
        public static float DampOf(BaseServo s)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) return a.hingeDamping;
            ModuleRoboticRotationServo r = R(s);
            return r != null ? r.hingeDamping : 0f;
        }
        private static void SetDamp(BaseServo s, float v)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) { a.hingeDamping = v; return; }
            ModuleRoboticRotationServo r = R(s);
            if (r != null) r.hingeDamping = v;
        }
        /// <summary>
        /// A servo of neither type is treated as free over -180 to 180.
        /// </summary>
        private static Vector2 SoftOf(BaseServo s)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) return a.softMinMaxAngles;
            ModuleRoboticRotationServo r = R(s);
            return r != null ? r.softMinMaxAngles : new Vector2(-180, 180);
        }
        private static float DriveOf(BaseServo s)     // the module's own field drive
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) return a.driveTargetAngle;
            ModuleRoboticRotationServo r = R(s);
            return r != null ? r.driveTargetAngle : 0f;
        }
        // The field angle a drive angle stands for.
        public static double FieldOfDrive(BaseServo s, float d)
        {
            // A hinge adds its model's initial angle and then flips the sign if mirrored, so d 30
            // with initial angle 0, mirrored, gives -30. A rotation servo flips once for each
            // flag, so mirrored and inverted together give +d.
            ModuleRoboticServoHinge a = H(s);
            if (a != null)
                return (a.mirrorRotation ? -1.0 : 1.0) * (d + a.modelInitialAngle);
            ModuleRoboticRotationServo r = R(s);
            if (r != null)
                return (r.mirrorRotation ? -1.0 : 1.0) * (r.inverted ? -1.0 : 1.0) * d;
            return d;
        }
        // The angle equal to f mod 360 that lies nearest the target.
        private static double NearField(BaseServo s, double f)
        {
            double t = TargetOf(s);
            // C# % keeps the dividend's sign, so d starts inside (-360, 360) and is folded into
            // [-180, 180]. With target 10, f 200 gives d 190, folded to -170, result -160; f -190
            // gives -200, folded to 160, result 170.
            double d = (f - t) % 360.0;
            if (d > 180) d -= 360;
            else if (d < -180) d += 360;
            return t + d;
        }
        private static float DdmOf(BaseServo s)
        {
            ModuleRoboticServoHinge a = H(s);
            if (a != null) return a.driveDampingMutliplier;
            ModuleRoboticRotationServo r = R(s);
            return r != null ? r.driveDampingMutliplier : 0f;
        }
        /// <summary>
        /// Needs Bind to have run; yields null when the field holds no ConfigurableJoint.
        /// </summary>
        private static ConfigurableJoint JointOf(BaseServo s)
        {
            return fJoint.GetValue(s) as ConfigurableJoint;
        }

        // --- lifetime ----------------------------------------------------

        // parts is root to leaf, one servo part per joint.
        public static string Start(Vessel v, List<Part> parts)
        {
            // Returns "" on success or a message beginning "ERROR: ". Every check runs before the
            // old drive is released, so a rejected call leaves a running drive alone, and any
            // exception, including one from Bind, becomes an error string.
            try
            {
                Bind();
                if (v == null) return "ERROR: no vessel";
                if (FlightGlobals.ActiveVessel != v)
                    return "ERROR: NOT THE ACTIVE VESSEL";
                if (parts == null || parts.Count == 0) return "ERROR: no joints";
                BaseServo[] s = new BaseServo[parts.Count];
                for (int i = 0; i < parts.Count; i++)
                {
                    Part p = parts[i];
                    if (p == null || p.vessel != v)
                        return "ERROR: joint " + i + " is not this vessel's part";
                    s[i] = p.FindModuleImplementing<BaseServo>();
                    // Each part must carry a hinge or rotation servo whose joint already exists,
                    // since Init reads that joint's drive.
                    if (s[i] == null || (H(s[i]) == null && R(s[i]) == null))
                        return "ERROR: " + p.partInfo.title + " has no hinge or rotation servo";
                    if (JointOf(s[i]) == null)
                        return "ERROR: " + p.partInfo.title + " has no servo joint yet";
                }
                // A new start releases the running drive first, which restores that drive's
                // servos.
                if (Live != null) Live.Release("a new start");
                GameObject go = new GameObject("BRATENO arm drive");
                ArmDriveKsp d = go.AddComponent<ArmDriveKsp>();
                d.Init(v, parts.ToArray(), s);
                Live = d;
                return "";
            }
            catch (Exception e) { return "ERROR: " + e.Message; }
        }

        /// <summary>
        /// Per joint, copies the soft limits and lock state into C, seeds C with the servo's
        /// current angle and reads the joint drive. The scene-change handler added here is removed
        /// again in Release.
        /// </summary>
        private void Init(Vessel v, Part[] p, BaseServo[] s)
        {
            V = v;
            P = p;
            S = s;
            int n = s.Length;
            C = new ArmDriveCore(n);
            trav0 = new float[n];
            damp0 = new float[n];
            travMax = new float[n];
            Inert = new double[n];
            Spring = new double[n];
            Damper = new double[n];
            for (int i = 0; i < n; i++)
            {
                trav0[i] = TravOf(s[i]);
                damp0[i] = DampOf(s[i]);
                travMax[i] = Mathf.Max(s[i].traverseVelocityLimits.y, 1f);
                Vector2 lim = SoftOf(s[i]);
                C.Lo[i] = lim.x;
                C.Hi[i] = lim.y;
                C.Held[i] = s[i].servoIsLocked;
                // A locked servo starts from its drive angle, a free one from its target.
                C.Seed(i, s[i].servoIsLocked
                    ? NearField(s[i], FieldOfDrive(s[i], DriveOf(s[i])))
                    : (double)TargetOf(s[i]));
                ReadDrive(i);
            }
            // Any scene change releases the drive through OnScene.
            GameEvents.onGameSceneLoadRequested.Add(OnScene);
            Debug.Log("[TelviRia] arm drive: " + n + " joints on '" + v.vesselName + "'");
        }

        private void OnScene(GameScenes g)
        {
            Release("the scene changes");
        }

        // The joint drive's spring and damper, and the lead they give.
        private void ReadDrive(int i)
        {
            ConfigurableJoint cj = JointOf(S[i]);
            // If the joint is gone, Spring, Damper and the lead keep their previous values.
            if (cj == null) return;
            JointDrive d = cj.angularXDrive;
            Spring[i] = d.positionSpring;
            Damper[i] = d.positionDamper;
            // The lead is damper over spring, capped at 2: spring 100 and damper 50 give 0.5. A
            // spring at or below 1e-6 gives 0.
            C.Lead[i] = Spring[i] > 1e-6 ? Math.Min(2.0, Damper[i] / Spring[i]) : 0;
        }

        // --- kOS's side of the wire ----------------------------------------

        // A servo unlocked since the last tick starts again from its current
        // angle; a newly locked one is held.
        public void Sync()
        {
            for (int i = 0; i < S.Length; i++)
            {
                bool locked = S[i].servoIsLocked;
                if (C.Held[i] && !locked)
                {
                    C.Held[i] = false;
                    // The drive angle is folded to the value nearest the current target, so an
                    // unlocked servo resumes from it without an extra turn of 360; Write pushes
                    // the new target at once.
                    C.Seed(i, NearField(S[i], FieldOfDrive(S[i], DriveOf(S[i]))));
                    Write(i);
                }
                else if (!C.Held[i] && locked)
                {
                    // Held joints are skipped by FixedUpdate's writes until they unlock again.
                    C.Held[i] = true;
                }
            }
        }

        private void Write(int i)
        {
            SetTarget(S[i], (float)C.Target(i));
            // The traverse speed is raised to travMax, but only rewritten when it differs.
            if (TravOf(S[i]) != travMax[i]) SetTrav(S[i], travMax[i]);
        }

        // --- the work each physics tick -------------------------------------

        // Why the arm can no longer be driven, or "" while it can.
        public string GoneWhy()
        {
            if (V == null) return "the arm's vessel is gone";
            if (FlightGlobals.ActiveVessel != V)
            {
                Vessel av = FlightGlobals.ActiveVessel;
                return "NOT THE ACTIVE VESSEL (the arm's vessel is not the active one; active now: "
                    + (av != null ? av.vesselName : "none") + ")";
            }
            // Every joint's servo and part must still exist and still belong to V; the first
            // failure found is reported.
            for (int i = 0; i < S.Length; i++)
            {
                if (S[i] == null) return "joint " + i + "'s servo is gone";
                if (P[i] == null) return "joint " + i + "'s part is gone";
                if (P[i].vessel != V)
                    return "joint " + i + "'s part is on another vessel now (an undock split?)";
            }
            return "";
        }

        private void FixedUpdate()
        {
            // A released instance may still tick until Unity's deferred Destroy takes effect; this
            // guard keeps it and any replaced instance idle.
            if (Live != this) return;
            try
            {
                string gone = GoneWhy();
                if (gone != "") { Release(gone); return; }
                // Nothing advances while the vessel is packed, not even Idle, so the watchdog does
                // not count those ticks.
                if (V.packed) return;
                Sync();
                // Alive zeroes Idle; with WATCH at 50, the 51st tick without a call sets Lapsed.
                Idle++;
                Ticks++;
                if (Idle > WATCH && !Lapsed)
                {
                    Lapsed = true;
                    // The kOS side has gone quiet: bring the rates to rest over 0.3 s.
                    C.SetRates(null, 0.3);
                    Debug.LogWarning("[TelviRia] arm drive: no kOS call for "
                        + WATCH + " ticks: stopping");
                }
                // The drive lets go only after Idle passes 150 and C reports rest within 0.01, so
                // a lapsed arm is brought to rest before it is released; an Alive in between
                // resumes driving.
                if (Lapsed && Idle > 150 && C.AtRest(0.01))
                {
                    Release("kOS stopped calling (arm.ks ended?)");
                    return;
                }
                // C keeps ticking while lapsed so the rates set above can run down.
                C.Tick(TimeWarp.fixedDeltaTime);
                if (MountG > 0 && !Lapsed)
                    MountDamp();
                // Only free joints get targets; held ones are left as the game holds them.
                for (int i = 0; i < S.Length; i++)
                    if (!C.Held[i]) Write(i);
            }
            catch (Exception e) { Release("error: " + e.Message); }
        }

        /// <summary>
        /// Clears the watchdog: Idle restarts from 0 and a lapsed drive resumes mount damping and
        /// is no longer released.
        /// </summary>
        public void Alive() { Idle = 0; Lapsed = false; }

        public string MountInfo = "";   // last scan's summary
        // The arm's bodies: the base part's, the base servo's moving body, and
        // every part and servo moving body below the base.
        private Rigidbody[] mb = new Rigidbody[0];
        // The vessel's reference body: slip is measured against it and the
        // reaction lands there.
        private Rigidbody refRb;
        /// <summary>
        /// Gathers the bodies in a depth-first walk from the base part's children, with the HashSet
        /// dropping repeats; because refRb is added to it first, the reference body is never
        /// collected. The mass sum and the mass-weighted squared distance from the base's centre of
        /// mass serve only MountInfo; that second figure is a sum about a point, not about an axis.
        /// </summary>
        private void MountScan()
        {
            List<Rigidbody> l = new List<Rigidbody>();
            HashSet<Rigidbody> seen = new HashSet<Rigidbody>();
            // The part of the vessel's reference transform is preferred, and the root part is used
            // if there is none.
            Part rootPart = V.GetReferenceTransformPart();
            if (rootPart == null) rootPart = V.rootPart;
            refRb = rootPart != null ? rootPart.rb : null;
            if (refRb != null) seen.Add(refRb);   // the reference body is never in the set
            if (P[0].rb != null && seen.Add(P[0].rb)) l.Add(P[0].rb);
            Rigidbody mr = fMovingRb.GetValue(S[0]) as Rigidbody;
            if (mr != null && seen.Add(mr)) l.Add(mr);
            Stack<Part> st = new Stack<Part>();
            foreach (Part c in P[0].children) st.Push(c);
            while (st.Count > 0)
            {
                Part p = st.Pop();
                if (p.rb != null && seen.Add(p.rb)) l.Add(p.rb);
                BaseServo s = p.FindModuleImplementing<BaseServo>();
                if (s != null)
                {
                    Rigidbody moving = fMovingRb.GetValue(s) as Rigidbody;
                    if (moving != null && seen.Add(moving)) l.Add(moving);
                }
                foreach (Part c in p.children) st.Push(c);
            }
            mb = l.ToArray();
            double tot = 0, iroot = 0;
            // Without a base body, the base part's transform position is used as the centre.
            Vector3 com0 = P[0].rb != null ? P[0].rb.worldCenterOfMass : P[0].transform.position;
            foreach (var b in mb) { tot += b.mass; iroot += b.mass * (b.worldCenterOfMass - com0).sqrMagnitude; }
            MountInfo = "MOUNT g " + MountG.ToString("G4") + " /s: " + mb.Length + " bodies "
                + tot.ToString("F3") + " t, I about the base ~" + iroot.ToString("F1") + " t m2"
                + ", frame body '" + (rootPart != null ? rootPart.partInfo.title : "none")
                + "' " + (refRb != null ? refRb.mass.ToString("F1") + " t" : "no rb")
                + ", base part's parent '" + (P[0].parent != null
                    ? P[0].parent.partInfo.title : "none") + "'";
        }
        // Each body's velocity is compared with the reference body's rigid
        // motion at the body's centre of mass; the capped slip is damped.
        private void MountDamp()
        {
            // Scans on the first call and again on ticks 1, 51, 101 and so on, so parts added to
            // or lost from the arm are picked up.
            if (mb.Length == 0 || Ticks % WATCH == 1) MountScan();
            if (refRb == null || mb.Length == 0) return;
            Vector3 vc = refRb.velocity, wc = refRb.angularVelocity;
            Vector3 com = refRb.worldCenterOfMass;
            float g = (float)MountG;
            for (int k = 0; k < mb.Length; k++)
            {
                Rigidbody b = mb[k];
                if (b == null) continue;
                Vector3 r = b.worldCenterOfMass;
                // vc + wc × (r - com) is the reference body's rigid velocity at r, so dv is only
                // b's slip relative to that moving frame.
                Vector3 dv = b.velocity - (vc + Vector3.Cross(wc, r - com));
                float sp = dv.magnitude;
                // For example, a slip of 2 m/s is scaled down to 0.5; with MountG 4 the body then
                // gets 2 m/s² against the slip, whatever its mass.
                if (sp > (float)MountDvMax) dv *= (float)MountDvMax / sp;
                Vector3 f = -g * dv;                          // m/s2, from the capped slip
                b.AddForce(f, ForceMode.Acceleration);
                // The reaction is the same acceleration times b's mass, applied at b's centre of
                // mass, so each pair adds no net force, and the torque it puts on the reference
                // body matches that position.
                refRb.AddForceAtPosition(-f * b.mass, r, ForceMode.Force);  // the reaction on the reference body
            }
        }

        // --- joint damping --------------------------------------------------
        public List<string> Damp(double zeta)
        {
            List<string> outp = new List<string>();
            for (int i = 0; i < S.Length; i++)
            {
                BaseServo s = S[i];
                ConfigurableJoint cj = JointOf(s);
                if (cj == null) { outp.Add(P[i].partInfo.title + ": no joint"); continue; }
                // The drive is read fresh first; k and c keep these values for the report after
                // the second read.
                ReadDrive(i);
                double I = Inertia(i), k = Spring[i], c = Damper[i];
                float d = DampOf(s), want = damp0[i];
                if (zeta > 0)
                {
                    double cc = ArmDriveCore.Crit(zeta, k, I);
                    // scale the servo's damping by the ratio of the wanted to the
                    // present joint damper, or derive it from the servo's gains
                    double ddm = DdmOf(s);
                    // With a present damper c, the damping is scaled by cc over c: damping 2, c
                    // 100 and cc 300 give 6.
                    double den = c > 1e-9 ? d * cc / c : cc;
                    // With no damper to scale, cc is divided by the drive damping multiplier times
                    // the motor output, motor size and 1e-4, floored at 1e-9 so the division stays
                    // finite.
                    if (c <= 1e-9)
                        den = cc / Math.Max(1e-9, ddm * s.maxMotorOutput * s.servoMotorSize * 1e-4);
                    // Clamped between the damping from Init and 1e6, so Damp never goes below the
                    // starting damping.
                    want = (float)Math.Min(1e6, Math.Max((double)damp0[i], den));
                }
                if (want != d)
                {
                    SetDamp(s, want);
                    mModify.Invoke(s, null);    // so the servo re-applies its damping
                }
                // Read again so the report shows the damper after the change next to the one
                // before it.
                ReadDrive(i);
                outp.Add(P[i].partInfo.title + ": I " + I.ToString("G4")
                    + " t m2, k " + k.ToString("G4") + ", c " + c.ToString("G4")
                    + " -> " + Damper[i].ToString("G4")
                    + " (damping " + d.ToString("G4") + " -> " + want.ToString("G4")
                    + ", ratio " + ArmDriveCore.Ratio(c, k, I).ToString("F3")
                    + " -> " + ArmDriveCore.Ratio(Damper[i], k, I).ToString("F3")
                    + "), lead " + C.Lead[i].ToString("F3") + " s");
            }
            return outp;
        }

        // The moment of inertia of everything the joint moves about its hinge
        // line through its anchor: sum over its bodies of the body's principal
        // inertia along the line, plus mass times the moment arm squared.
        public double Inertia(int i)
        {
            // Throws if the joint is gone; Damp checks for that first. The axis and anchor are
            // turned from the joint's frame into world space. The bodies summed are the servo's
            // moving body plus each descendant part's body and servo moving body, each once; the
            // servo part's own body is not included. The result is also kept in Inert[i].
            ConfigurableJoint cj = JointOf(S[i]);
            Vector3 a = cj.transform.TransformDirection(cj.axis).normalized;
            Vector3 pv = cj.transform.TransformPoint(cj.anchor);
            Inert[i] = 0;
            HashSet<Rigidbody> seen = new HashSet<Rigidbody>();
            Rigidbody rb = fMovingRb.GetValue(S[i]) as Rigidbody;
            if (rb != null) { Inert[i] += RbI(rb, a, pv); seen.Add(rb); }
            Stack<Part> st = new Stack<Part>();
            foreach (Part c in P[i].children) st.Push(c);
            while (st.Count > 0)
            {
                Part p = st.Pop();
                if (p.rb != null && seen.Add(p.rb)) Inert[i] += RbI(p.rb, a, pv);
                BaseServo s = p.FindModuleImplementing<BaseServo>();
                if (s != null)
                {
                    Rigidbody mb = fMovingRb.GetValue(s) as Rigidbody;
                    if (mb != null && seen.Add(mb)) Inert[i] += RbI(mb, a, pv);
                }
                foreach (Part c in p.children) st.Push(c);
            }
            return Inert[i];
        }

        /// <summary>
        /// The cross product's squared length is the squared distance from the line, since a has
        /// unit length. Each principal moment is weighted by the squared cosine between a and its
        /// axis, so with a along the first principal axis only I.x counts.
        /// </summary>
        private static double RbI(Rigidbody rb, Vector3 a, Vector3 pv)
        {
            Vector3 arm = rb.worldCenterOfMass - pv;
            double perp = Vector3.Cross(arm, a).sqrMagnitude;
            Quaternion R = rb.rotation * rb.inertiaTensorRotation;   // body -> world
            Vector3 I = rb.inertiaTensor;
            double ax = Vector3.Dot(a, R * Vector3.right);
            double ay = Vector3.Dot(a, R * Vector3.up);
            double az = Vector3.Dot(a, R * Vector3.forward);
            return rb.mass * perp + I.x * ax * ax + I.y * ay * ay + I.z * az * az;
        }

        // --- release --------------------------------------------------------

        // Puts back each servo's traverse speed and damping; a free servo keeps
        // its last commanded angle.
        public void Release(string why)
        {
            // Live is cleared only when it points here, so releasing a replaced instance leaves
            // the new drive in place.
            if (Live == this) Live = null;
            Why = why;
            LastWhy = why;
            try
            {
                GameEvents.onGameSceneLoadRequested.Remove(OnScene);
                if (S != null)
                    for (int i = 0; i < S.Length; i++)
                    {
                        BaseServo s = S[i];
                        if (s == null) continue;
                        if (!s.servoIsLocked) SetTarget(s, (float)C.Th[i]);
                        SetTrav(s, trav0[i]);
                        // Damping is written and re-applied only if it differs, as after a Damp
                        // call.
                        if (DampOf(s) != damp0[i])
                        {
                            SetDamp(s, damp0[i]);
                            mModify.Invoke(s, null);    // so the servo re-applies its damping
                        }
                    }
            }
            catch (Exception e)
            {
                Debug.LogError("[TelviRia] arm drive: release: " + e.Message);
            }
            Debug.Log("[TelviRia] arm drive: let go: " + why);
            // Runs even if restoring failed, since that error is only logged; the GameObject made
            // in Start goes with this component.
            Destroy(gameObject);
        }
    }
}
