using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using kOS.Suffixed.Widget;
using kOS.AddOns;
using kOS.Safe.Utilities;
using HoloHud;

namespace TelviRia
{
    public partial class BratenoAddon : Addon
    {
        bool pegReady;
        string pegErr = "";
        static BratenoSndOwner nearOwn;

        // Station keeping: the last target read and the core's message.
        static bool pxOn, pxValid, pxTgtFrame, pxOrb;
        static int pxIdle, pxMsgSeen;
        static double pxT = -1, pxGateT;
        static string pxName = "", pxMsg = "";
        static Vessel pxVes;
        static Vec3 pxR, pxV, pxWT;
        static SkM pxB, pxBd;

        void RegisterPaint()
        {
            AddSuffix("PAINTREG", new ThreeArgsSuffix<StringValue, StringValue, ListValue, ListValue>(
                (n, ph, items) => PaintReg(n, ph, items)));
            AddSuffix("PAINTMODE", new TwoArgsSuffix<StringValue, StringValue, ScalarValue>(
                (n, m) => Str(Painter.SetMode(n.ToString(), m.GetIntValue()))));
            AddSuffix("PAINTSTATE", new OneArgsSuffix<ScalarValue, StringValue>(
                n => ScalarValue.Create(Painter.State(n.ToString()))));
            AddSuffix("PAINTERR", new Suffix<StringValue>(() => new StringValue(Painter.Error)));
            AddSuffix("EECROSS", new OneArgsSuffix<ScalarValue, ScalarValue>(v => {
                // Any nonzero value turns it on. The result is always 0.
                EeCross.On = v.GetIntValue() != 0; return ScalarValue.Create(0); }));
            AddSuffix("EENEAR", new OneArgsSuffix<ScalarValue, ScalarValue>(
                v => ScalarValue.Create(EeNear.Ask(v.GetDoubleValue(), NearOwner()))));
        }

        // The script that owns the near-body scratch; when it is disposed, every
        // session it owns is stopped.
        // Minted lazily, once shared has a CPU; until then there is no owner.
        BratenoSndOwner NearOwner()
        {
            if (nearOwn != null) return nearOwn;
            try {
                // Until a CPU exists nothing is cached, so the next call tries again.
                if (shared != null && shared.Cpu != null)
                    nearOwn = new BratenoSndOwner(shared.Cpu,
                        () => { EeNearState.StopOwned(nearOwn); });
            } catch (Exception) { nearOwn = null; }
            return nearOwn;
        }

        // PAINTREG(name, placeholder, items): placeholder is
        // LIST(label, flowIndex, pageBox); items is a LIST of
        // LIST(label, flowIndex) pairs.
        static StringValue Str(string s) { return new StringValue(s ?? ""); }
        static StringValue PaintReg(StringValue name, ListValue ph, ListValue items)
        {
            try {
                if (ph.Count < 3) return Str("the placeholder list needs (label, flow index, page box)");
                Label headerLabel = ph[0] as Label;
                Box placeholderBox = ph[2] as Box;
                if (headerLabel == null) return Str("the placeholder is not a label");
                if (placeholderBox == null) return Str("the page box is not a box");
                // A non-number flow index throws and comes back through the catch as text.
                int headerFlow = ((ScalarValue)ph[1]).GetIntValue();
                var labels = new List<Label>(items.Count);
                var flows = new List<int>(items.Count);
                for (int i = 0; i < items.Count; i++) {
                    var pair = items[i] as ListValue;
                    if (pair == null || pair.Count < 2)
                        return Str("item " + i + " is not LIST(label, flow index)");
                    var lbl = pair[0] as Label;
                    if (lbl == null) return Str("item " + i + " is not a label");
                    // A non-number flow index here also comes back as text, through the catch.
                    labels.Add(lbl); flows.Add(((ScalarValue)pair[1]).GetIntValue());
                }
                return Str(Painter.Register(name.ToString(), headerLabel, headerFlow,
                    labels, flows, placeholderBox));
            } catch (Exception e) {
                return Str("PAINTREG: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // ---- peg: the powered-explicit guidance cycle ----

        void RegisterPeg()
        {
            AddSuffix("PEGSETUP", new OneArgsSuffix<BooleanValue, Lexicon>(PegSetup));
            AddSuffix("PEGREADY", new Suffix<BooleanValue>(() => pegReady));
            AddSuffix("PEGERROR", new Suffix<StringValue>(() => pegErr));
            AddSuffix("PEGCYCLE", new TwoArgsSuffix<StringValue, Lexicon, ListValue>(PegCycle));
            // Always reports true.
            AddSuffix("PEGHOLD", new Suffix<BooleanValue>(() => true));
        }

        // Reads a numeric lexicon knob: KeyNotFoundException when absent,
        // InvalidCastException when the key maps to a non-number,
        // ArithmeticException when the value is NaN or infinite.
        static double PgD(Lexicon l, string k)
        {
            Structure s;
            // Lexicon keys are kOS structures, so the name is wrapped before lookup.
            if (!l.TryGetValue(new StringValue(k), out s)) throw new KeyNotFoundException(k + " missing");
            ScalarValue sv = s as ScalarValue;
            if (sv == null) throw new InvalidCastException(k + " is not a number");
            double v = sv.GetDoubleValue();
            if (double.IsNaN(v) || double.IsInfinity(v))
                throw new ArithmeticException(k + " is not finite");
            return v;
        }

        BooleanValue PegSetup(Lexicon l)
        {
            try {
                // Every knob is read before any is assigned. A missing or bad knob throws and
                // leaves all of Peg unchanged.
                double dtmax = PgD(l,"ASC_DTMAX"), dtmin = PgD(l,"ASC_DTMIN"), nseg = PgD(l,"ASC_NSEG");
                double al = PgD(l,"ASC_AL"), etb = PgD(l,"ASC_ETB"), kmiss = PgD(l,"ASC_KMISS");
                double rhomag = PgD(l,"ASC_RHOMAG"), phidotMax = PgD(l,"ASC_PHIDOT_MAX");
                double rtlsPhidot = PgD(l,"ASC_RTLS_PHIDOT_MAX"), epstgo = PgD(l,"ASC_EPSTGO");
                double dtrd = PgD(l,"ASC_DTRD");
                Peg.DTMAX=dtmax; Peg.DTMIN=dtmin; Peg.NSEG=nseg;
                Peg.AL=al; Peg.ETB=etb; Peg.KMISS=kmiss;
                Peg.RHOMAG=rhomag; Peg.PHIDOT_MAX=phidotMax;
                Peg.RTLS_PHIDOT_MAX=rtlsPhidot; Peg.EPSTGO=epstgo;
                Peg.DTRD=dtrd;
                pegReady = true; pegErr = "";
                return BooleanValue.True;
            } catch (Exception e) {
                // A failed setup clears pegReady, so PEGCYCLE refuses until a setup succeeds. The
                // Peg values from an earlier setup stay in place.
                pegReady = false; pegErr = e.GetType().Name + ": " + e.Message;
                return BooleanValue.False;
            }
        }

        StringValue PegCycle(Lexicon p, ListValue a)
        {
            try {
                if (!pegReady) return new StringValue("PEGSETUP first (" + pegErr + ")");
                PegKos.Cycle(p, a);
                return new StringValue("");
            } catch (Exception e) {
                // A cycle error records the reason but leaves pegReady set, so later cycles still
                // run.
                pegErr = e.GetType().Name + ": " + e.Message;
                return new StringValue("error " + pegErr);
            }
        }

        // ---- Principia flight plan read ----
        // One read of the active vessel's Principia flight plans. Nothing here
        // throws across the kOS suffix boundary: every failure returns
        // "ok":false with the reason in "why".
        void RegisterPr()
        {
            // A null argument counts as false and gives the signature-only read.
            AddSuffix("PRFPLN", new OneArgsSuffix<Structure, BooleanValue>(full => PrFplnRead(full != null && full.Value)));
            NbReg.Register((n, s) => AddSuffix(n, s));
            NbReg.Bodies = NbBodiesFromKsp;
            ShootReg.Register((n, s) => AddSuffix(n, s));
        }

        // The gravity sources of the trajectory read, from KSP's own ephemeris,
        // relative to the active vessel's primary: the sun and every body that
        // orbits the primary. A null return means no active vessel, no source,
        // or a sample count out of range.
        static NbBodies NbBodiesFromKsp(double t0, double t1, double step)
        {
            try {
                Vessel v = FlightGlobals.ActiveVessel;
                if (v == null) return null;
                CelestialBody prim = v.mainBody;
                var src = new List<CelestialBody>();
                foreach (CelestialBody c in FlightGlobals.Bodies) {
                    if (c == prim) continue;
                    // The sun is always a source, even when the primary does not orbit it. The
                    // primary itself is skipped because every position is taken relative to it.
                    if (c.referenceBody == prim || c == Planetarium.fetch.Sun) src.Add(c);
                }
                if (src.Count == 0) return null;
                // Samples run from t0 in fixed steps to at least one step past t1. For example, t0
                // = 0, t1 = 100 and step = 10 give ceil(10) + 2 = 12 samples, the last at t = 110.
                // A span that is negative enough gives n < 2 and is rejected.
                int n = (int)Math.Ceiling((t1 - t0) / step) + 2;
                if (n < 2 || n > 20000) return null;   // sample count cap
                var nb = new NbBodies();
                nb.T0 = t0; nb.Step = step;
                nb.Mu = new double[src.Count];
                nb.Pos = new double[src.Count][][];
                for (int b = 0; b < src.Count; b++) {
                    nb.Mu[b] = src[b].gravParameter;
                    nb.Pos[b] = new double[n][];
                    for (int j = 0; j < n; j++) {
                        double t = t0 + j * step;
                        // Both positions are taken at the same t, so each sample is the body's
                        // offset from the primary at that instant.
                        Vector3d d = src[b].getPositionAtUT(t) - prim.getPositionAtUT(t);
                        nb.Pos[b][j] = new[] { d.x, d.y, d.z };
                    }
                }
                return nb;
            } catch (Exception) { return null; }
        }

        static Structure PrFplnRead(bool full)
        {
            var o = new KLex();
            // These defaults mean every early return still carries ok, why and sig.
            o["ok"] = false; o["why"] = ""; o["sig"] = "";
            try {
                IntPtr pl = Pr.Plugin();
                if (pl == IntPtr.Zero) { o["why"] = Pr.Err; return PadKos.To(o); }
                Vessel v = FlightGlobals.ActiveVessel;
                if (v == null) { o["why"] = "no active vessel"; return PadKos.To(o); }
                string vid = v.id.ToString();
                // This first signature comes before any plan is read. With full false it is the
                // whole answer.
                o["sig"] = PrFpln.Signature(pl, vid);
                if (!full) { o["ok"] = true; return PadKos.To(o); }
                string bad = PrFplnFrame(v.mainBody);
                if (bad != "") { o["why"] = bad; return PadKos.To(o); }
                int n, sel;
                List<List<PrBurn>> ps = PrFpln.ReadAll(pl, vid, Planetarium.fetch.Sun.position,
                    v.mainBody.position, 10, out n, out sel);
                var plans = new List<object>();
                int nbad = 0;
                foreach (List<PrBurn> bs in ps) {
                    var bl = new List<object>();
                    foreach (PrBurn b in bs) {
                        // Non-finite burns are dropped and counted in nbad. The "i" values of the
                        // burns kept in a plan may then have gaps.
                        if (!PrFplnFinite(b)) { nbad++; continue; }
                        KLex xb = new KLex();
                        xb["p"] = b.Plan; xb["i"] = b.Index;
                        xb["ig"] = b.Ig; xb["tc"] = b.Tc; xb["tb"] = b.Tb;
                        xb["r"] = new Vec3(b.R.x, b.R.y, b.R.z);
                        xb["v"] = new Vec3(b.V.x, b.V.y, b.V.z);
                        xb["dv"] = new Vec3(b.Dv.x, b.Dv.y, b.Dv.z);
                        bl.Add(xb);
                    }
                    plans.Add(bl);
                }
                o["n"] = n; o["sel"] = sel; o["plans"] = plans; o["nbad"] = nbad;
                // the signature bracketing the read, so the caller can tell a
                // read that raced a change from one that did not
                o["sig"] = PrFpln.Signature(pl, vid);
                o["ok"] = true;
            } catch (Exception e) {
                o["ok"] = false;
                // When there is an inner exception, its message is reported instead of the outer
                // one.
                o["why"] = "Principia read: " + (e.InnerException != null ? e.InnerException.Message : e.Message);
            }
            return PadKos.To(o);
        }

        // A burn counts only when it is finite in every coordinate.
        static bool PrFin(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }
        static bool PrFin(Vector3d v) { return PrFin(v.x) && PrFin(v.y) && PrFin(v.z); }
        internal static bool PrFplnFinite(PrBurn b)
        {
            return PrFin(b.Ig) && PrFin(b.Tc) && PrFin(b.Tb) && PrFin(b.R) &&
                   PrFin(b.V) && PrFin(b.Dv);
        }

        // "" when Principia is displaying the primary body-centred
        // non-rotating trajectory, else why not. It is checked on every read.
        static string PrFplnFrame(CelestialBody body)
        {
            object adapter = null;
            // A failure to reach the selector counts as having no selector, so the read goes
            // ahead.
            try { adapter = Pr.Get(Pr.Adapter(), "plotting_frame_selector_"); } catch (Exception) {}
            if (adapter == null) return "";   // the frame cannot be named; do not fabricate one
            // The "?" defaults make the check below fail when either field cannot be read, so the
            // caller is asked to set the frame.
            string ft = "?", bname = "?";
            try { ft = Pr.Get(adapter, "frame_type").ToString(); } catch (Exception) {}
            try { bname = ((CelestialBody)Pr.Get(adapter, "selected_celestial")).bodyName; } catch (Exception) {}
            // Both the frame-type text and the body name must match exactly.
            if (ft == "BODY_CENTRED_NON_ROTATING" && bname == body.bodyName) return "";
            return "set Principia's plotting frame to " + body.bodyName + ", non-rotating";
        }

        // The station-keeping closure on the target. PROXSET arms it (0 turns it
        // off), PROXCYC reads it, PROXSTICK sets the orbital-attitude flag.
        void RegisterProx()
        {
            AddSuffix("PROXSET", new OneArgsSuffix<StringValue, ScalarValue>(
                m => new StringValue(PxSet(shared.Vessel, m.GetDoubleValue()))));
            AddSuffix("PROXCYC", new Suffix<ListValue>(() => PxCyc()));
            AddSuffix("PROXSTICK", new OneArgsSuffix<StringValue, BooleanValue>(
                b => { pxOrb = b.Value; return new StringValue(""); }));
        }

        // conversions between KSP vectors and Vec3
        static Vec3 PxSk(Vector3d a) { return new Vec3(a.x, a.y, a.z); }
        static Vector3d PxV3(Vec3 a) { return new Vector3d(a.X, a.Y, a.Z); }

        // The vessel's body axes (its reference transform turned -90 degrees
        // about x) and its angular velocity in the same world frame.
        static void PxAxes(Vessel x, out SkM basis, out Vec3 w)
        {
            UnityEngine.Quaternion kf = x.ReferenceTransform.rotation * UnityEngine.Quaternion.Euler(-90f, 0f, 0f);
            UnityEngine.Vector3 aw = x.angularVelocity;
            // The local angular velocity is reordered to (x, −z, y) to match kf's axes before it
            // is rotated into world space.
            UnityEngine.Vector3 b = kf * new UnityEngine.Vector3(aw.x, -aw.z, aw.y);
            basis = new SkM(PxSk(kf * UnityEngine.Vector3.right), PxSk(kf * UnityEngine.Vector3.up),
                            PxSk(kf * UnityEngine.Vector3.forward));
            w = new Vec3(b.x, b.y, b.z);
        }

        // the vessel-to-target relative state, the target's axes and turn rate,
        // and the vessel's own axes, or false. name is the target vessel's name,
        // followed by the port's part title when the target is a docking port.
        static bool PxRead(Vessel v, out Vec3 r, out Vec3 vel, out SkM B, out Vec3 wT,
            out SkM Bd, out string name)
        {
            r = vel = wT = new Vec3(0, 0, 0); B = Bd = SkM.Identity; name = "";
            ITargetable tg = FlightGlobals.fetch != null ? FlightGlobals.fetch.VesselTarget : null;
            if (v == null || tg == null) return false;
            Vessel tv = tg.GetVessel();
            // A self-target, or a target that is unloaded or packed (on rails), gives no relative
            // state.
            if (tv == null || tv == v || !tv.loaded || tv.packed ||
                tv.ReferenceTransform == null || v.ReferenceTransform == null) return false;
            ModuleDockingNode port = tg as ModuleDockingNode;
            // The docking node's position is used when the target is a port; otherwise the
            // target's centre of mass.
            Vector3d tp = port != null && port.nodeTransform != null
                ? (Vector3d)port.nodeTransform.position : tv.CoMD;
            Vec3 wV;
            PxAxes(tv, out B, out wV);
            wT = wV;                                       // target's angular velocity
            // The target's velocity is taken at the port, as the centre-of-mass velocity plus ω ×
            // (port − CoM). The offset is zero when the target is the vessel itself.
            Vec3 vTgtOrb = PxSk(tv.obt_velocity) + wV.Cross(PxSk(tp - tv.CoMD));
            r = PxSk(v.CoMD - tp);                         // chaser relative to target port, inertial
            vel = PxSk(v.obt_velocity) - vTgtOrb;          // chaser relative to target at the port, inertial
            // wV is overwritten here and then dropped; only the chaser's axes are kept.
            PxAxes(v, out Bd, out wV);
            name = port != null ? tv.vesselName + " " + (port.part != null ? port.part.partInfo.title : "port")
                 : tv.vesselName;
            return true;
        }

        static string PxSet(Vessel v, double mode)
        {
            try {
                // Any mode ≤ 0 turns it off, even when there is no vessel.
                if (mode <= 0d) { PxOff("PROXSET 0"); return ""; }
                if (v == null) return "error no vessel";
                // Mode bands: (0, 2) → 0, [2, 3) → 1, ≥ 3 → 2. For example, 2.5 selects 1.
                int o = mode >= 3d ? 2 : (mode >= 2d ? 1 : 0);
                // Once engaged, only the mode and idle count change; the target is not re-read.
                // Pointing at a new target needs PROXSET 0 first.
                if (pxOn) { pxC.CssMode = o; pxIdle = 0; return ""; }
                Vec3 r, vel, wT; SkM B, Bd; string name;
                if (!PxRead(v, out r, out vel, out B, out wT, out Bd, out name))
                    return "error no target in physics range";
                O2Dap.TgtBasis = new[] { PxV3(B.C0), PxV3(B.C1), PxV3(B.C2) };
                if (!pxC.Engage(r, vel, B, wT)) return "error " + StationKeep.MsgText(pxC.Msg);
                pxOn = true; pxIdle = 0; pxT = -1; pxName = name; pxValid = true; pxVes = v;
                pxC.CssMode = o; pxR = r; pxV = vel; pxWT = wT; pxB = B; pxBd = Bd;
                pxMsgSeen = pxC.Msg; pxMsg = StationKeep.MsgText(pxC.Msg);
                PxFrame(v, !pxC.AttInrtl);
                FbHook(v);
                Debug.Log("[TelviRia] STKP on: target " + name + " range " + r.Mag.ToString("F1")
                    + " m rate " + vel.Mag.ToString("F3") + " m/s, tgt turn " + (wT.Mag * 180 / Math.PI).ToString("F2") + " deg/s");
                return "";
            } catch (Exception e) {
                return "error " + e.GetType().Name + ": " + e.Message;
            }
        }

        /// <summary>
        /// Static, so every addon instance drives this one controller.
        /// </summary>
        static readonly StationKeep pxC = new StationKeep();
    }
}
