/*
 * Runs one guidance cycle for kOS by copying a lexicon of guidance state and a seven-item argument
 * list into a new Peg, calling its Cycle, and queuing the changed results into a Writes buffer
 * that is committed only at the end. Any missing key, wrong type, non-finite number or
 * out-of-range setting throws before Apply runs, so p is left unchanged. The S_INIT flag, as read,
 * decides which keys must already exist and which outputs may be created. Whether Cycle set QPRIME
 * decides whether the extra outputs are written.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Suffixed;

namespace TelviRia
{
    // PEGCYCLE for kOS: parse the peg lexicon out of kOS, run one Peg cycle, and write the
    // result back.
    //
    // A failure throws. A value is only written back where it changed.
    public static class PegKos
    {
        // kOS keys, kOS spelling.

        const string K_RDMAG = "RDMAG", K_GAMD = "GAMD", K_VDMAG = "VDMAG",
            K_IYD = "IYD", K_MASS_MIN = "MASS_MIN", K_MU = "mu", K_TGO = "TGO",
            K_PHI = "PHI", K_TLAMC = "tlamc", K_TPRIME = "TPRIME", K_TPREV = "TPREV",
            K_TGOP = "TGOP", K_TP = "TP", K_N = "N", K_KPHASE = "KPHASE",
            K_npass = "npass", K_unconv = "unconv";

        /// <summary>
        /// This is the most negative finite double, so the Finite checks in Writes do not reject
        /// it. Outputs preset to it are compared against it before being written back, which keeps
        /// uncomputed values out of p.
        /// </summary>
        public const double NOSET = -1.7976931348623157e308;         // marks a value not computed this cycle

        /// <summary>
        /// These keys hold a snapshot of this cycle's inputs. They are written back as the caller's
        /// own kOS values, not as converted numbers.
        /// </summary>
        const string K_tnow = "tnow", K_rnow = "rnow", K_vnow = "vnow", K_Mnow = "Mnow",
            K_VEXnow = "VEXnow", K_ATRnow = "ATRnow";
        /// <summary>
        /// The flags are read and written as kOS booleans. first is only ever written, never read.
        /// </summary>
        const string K_S_INIT = "S_INIT", K_S_GDRDY = "S_GDRDY", K_SCONV = "SCONV",
            K_low_tw = "low_tw", K_SALT = "SALT", K_SPLANE = "SPLANE", K_first = "first";
        /// <summary>
        /// Output-only flags. They are created in p if absent.
        /// </summary>
        const string K_upd = "upd", K_tp_ok = "tp_ok", K_mass_ok = "mass_ok";
        /// <summary>
        /// These name three-item lists. Each is read into a Peg array, and the results are written
        /// back item by item into the same ListValue objects.
        /// </summary>
        const string K_TB = "TB", K_TGOA = "TGOA", K_TAU = "TAU", K_VEXA = "VEXA",
            K_LA = "LA", K_SA = "SA", K_QA = "QA";
        const string K_lamc = "lamc", K_lamdc = "lamdc", K_vgo = "vgo";
        /// <summary>
        /// The first nine keys are required after initialisation and optional or skipped during it.
        /// vd, vmiss, rthrust and vthrust are only ever written.
        /// </summary>
        const string K_rbias = "rbias", K_omega = "omega", K_rgrav = "rgrav",
            K_iy = "iy", K_rp = "rp", K_vp = "vp", K_ix = "ix", K_rd = "rd", K_vd = "vd",
            K_vmiss = "vmiss", K_rthrust = "rthrust", K_vthrust = "vthrust";
        /// <summary>
        /// These are written only when QPRIME comes back set. lam and lamd are also read when
        /// present.
        /// </summary>
        const string K_S = "S", K_L = "L", K_J = "J", K_Q = "Q", K_JOL = "JOL",
            K_QPRIME = "QPRIME", K_lam = "lam", K_lamd = "lamd", K_LAMDMAG = "LAMDMAG", K_TLAM = "TLAM";
        /// <summary>
        /// Both nested lexicons must exist in p, even when empty.
        /// </summary>
        const string K_TAL = "TAL", K_RTLS = "RTLS";

        // PEGCYCLE's seven inputs, to mind the order: t, rr, vv, dvs, M, VEX, ATR.

        public static void Cycle(Lexicon p, ListValue a)
        {
            // The count is checked before any indexing, so a short list gives this message rather
            // than an index error.
            if (a.Count != 7)
                throw new ArgumentException("PEGCYCLE: the argument list needs 7 items (t, rr, vv, dvs, M, VEX, ATR), has " + a.Count);
            int n;
            double tnow = Dd(a[0]), Mnow = Dd(a[4]), VEXnow = Dd(a[5]), ATRnow = Dd(a[6]);
            Vec3 rnow = Vc(a[1]), vnow = Vc(a[2]), dvs = Vc(a[3]);
            // Vc does not check finiteness, so the vector components are checked here together
            // with the scalars.
            foreach (double x in new[] { tnow, Mnow, VEXnow, ATRnow, rnow.X, rnow.Y, rnow.Z, vnow.X, vnow.Y, vnow.Z, dvs.X, dvs.Y, dvs.Z })
                if (double.IsNaN(x) || double.IsInfinity(x))
                    throw new ArithmeticException("PEGCYCLE: an argument is not a finite number");
            // The negated comparisons reject zero and negative values. The ratio bound caps
            // VEX/ATR below 1e9; for example, VEX 3000 with ATR 1e-6 gives 3e9 and throws.
            if (!(Mnow > 0) || !(VEXnow > 0) || !(ATRnow > 0) || !(VEXnow / ATRnow < 1e9))
                throw new ArithmeticException("PEGCYCLE: M, VEX, ATR out of range (" + Mnow + ", " + VEXnow + ", " + ATRnow + ")");

            // These six target values are required on every cycle, including the first.
            Peg peg = new Peg(Dk(p, K_RDMAG), Dk(p, K_GAMD), Dk(p, K_VDMAG), Vk(p, K_IYD), Dk(p, K_MASS_MIN), Dk(p, K_MU));
            // fresh keeps S_INIT as it was read, because Cycle may change peg.S_INIT. It later
            // decides which keys may be created.
            bool fresh = Bb(Get(p, K_S_INIT));
            peg.S_INIT = fresh; peg.S_GDRDY = Bb(Get(p, K_S_GDRDY)); peg.SCONV = Bb(Get(p, K_SCONV));
            peg.low_tw = Bb(Get(p, K_low_tw)); peg.SALT = Bb(Get(p, K_SALT)); peg.SPLANE = Bb(Get(p, K_SPLANE));
            // Ii throws on fractional or out-of-range numbers; for example, 2.0 gives 2 and 2.5
            // throws.
            peg.N = Ii(Get(p, K_N)); peg.KPHASE = Ii(Get(p, K_KPHASE));
            peg.npass = Ii(Get(p, K_npass));
            peg.unconv = Ii(Get(p, K_unconv));

            if (peg.N != 2)
                throw new ArgumentException("PEGCYCLE: N is " + peg.N + ", the port flies N = 2");
            if (peg.KPHASE < 1 || peg.KPHASE > 2)
                throw new ArgumentException("PEGCYCLE: KPHASE " + peg.KPHASE);

            // Lst requires exactly three items in each list. The references are kept so results
            // can be written into these lists in place.
            ListValue tb_l = Lst(p, K_TB, 3), tgo_l = Lst(p, K_TGOA, 3), tau_l = Lst(p, K_TAU, 3),
                      vex_l = Lst(p, K_VEXA, 3), la_l = Lst(p, K_LA, 3), sa_l = Lst(p, K_SA, 3), qa_l = Lst(p, K_QA, 3);
            for (n = 0; n < 3; ++n)
            {
                peg.TB[n] = Dd(tb_l[n]); peg.TGOA[n] = Dd(tgo_l[n]); peg.TAU[n] = Dd(tau_l[n]);
                peg.VEXA[n] = Dd(vex_l[n]); peg.LA[n] = Dd(la_l[n]); peg.SA[n] = Dd(sa_l[n]); peg.QA[n] = Dd(qa_l[n]);
            }
            peg.lamc = Vk(p, K_lamc); peg.lamdc = Vk(p, K_lamdc); peg.vgo = Vk(p, K_vgo);
            // Vk does not check finiteness. The negated test also throws when the magnitude of vgo
            // minus dvs is NaN or infinite.
            if (!((peg.vgo - dvs).Mag < 1e12))
                throw new ArithmeticException("PEGCYCLE: |vgo| is not a sane number");
            peg.tlamc = Dk(p, K_TLAMC); peg.TGO = Dk(p, K_TGO); peg.PHI = Dk(p, K_PHI);

            // If any of these keys is missing, Get throws KeyNotFoundException.
            if (!fresh)   // after init these are all present
            {
                peg.rbias = Vk(p, K_rbias); peg.omega = Vk(p, K_omega); peg.rgrav = Vk(p, K_rgrav);
                peg.TPRIME = Dk(p, K_TPRIME); peg.TPREV = Dk(p, K_TPREV);
                peg.iy = Vk(p, K_iy); peg.rp = Vk(p, K_rp); peg.vp = Vk(p, K_vp); peg.rd = Vk(p, K_rd); peg.ix = Vk(p, K_ix);
            }
            else
            {
                // During initialisation only these four are taken when present. omega, TPRIME,
                // TPREV, iy, rp and vp keep whatever the Peg constructor gave them.
                if (Has(p, K_rbias)) peg.rbias = Vk(p, K_rbias);
                if (Has(p, K_rgrav)) peg.rgrav = Vk(p, K_rgrav);
                if (Has(p, K_rd))    peg.rd = Vk(p, K_rd);
                if (Has(p, K_ix))    peg.ix = Vk(p, K_ix);
            }
            // An absent TP is passed to Peg as NaN.
            peg.TP = Has(p, K_TP) ? Dk(p, K_TP) : double.NaN;
            if (Has(p, K_lam)) peg.lam = Vk(p, K_lam);
            if (Has(p, K_lamd)) peg.lamd = Vk(p, K_lamd);

            // Every output that Cycle may leave unset starts at the sentinel, so the write-back
            // can tell which ones were computed.
            Vec3 NOT = new Vec3(NOSET, NOSET, NOSET);
            peg.vd = peg.vmiss = peg.rthrust = peg.vthrust = NOT;
            peg.S = peg.L = peg.J = peg.Q = peg.JOL = peg.QPRIME = peg.LAMDMAG = peg.TLAM =
                peg.TGOP = peg.tal_rth = peg.tal_cr = peg.tal_tca = NOSET;

            // The TAL and RTLS data lexicons; an empty one means none.
            Lexicon tal_l = Get(p, K_TAL) as Lexicon, rtls_l = Get(p, K_RTLS) as Lexicon;
            // The as casts give null for a value that is not a lexicon, so both a wrong type and
            // null end up here.
            if (tal_l == null || rtls_l == null)
                throw new InvalidCastException("p[\"TAL\"] / p[\"RTLS\"] must be lexicons");
            // An empty TAL lexicon leaves peg.Tal unassigned.
            if (tal_l.Count > 0)
            {
                TalSite site = new TalSite
                {
                    Ef = Vk(tal_l, "ef"), W = Dk(tal_l, "w"), A = Arr(tal_l, "A", 4),
                    VMIN = Dk(tal_l, "VMIN"), VMAX = Dk(tal_l, "VMAX"), CRMAX = Dk(tal_l, "CRMAX")
                };
                if (Has(tal_l, "RDMAG")) site.RDMAG = Dk(tal_l, "RDMAG");
                if (Has(tal_l, "GAMD")) site.GAMD = Dk(tal_l, "GAMD");
                // Only the presence of hold matters; its value is never read.
                if (Has(tal_l, "hold")) site.Hold = true;
                // HasIyef records whether iyef was supplied, because Iyef alone cannot show that.
                if (Has(tal_l, "iyef")) { site.Iyef = Vk(tal_l, "iyef"); site.HasIyef = true; }
                peg.Tal = site;
            }
            {
                // rd is declared outside the if so the write-back can tell whether RTLS data was
                // supplied.
                RtlsData rd = null;
                if (rtls_l.Count > 0)
                {
                    rd = new RtlsData
                    {
                        Ef = Vk(rtls_l, "ef"), W = Dk(rtls_l, "w"), A = Arr(rtls_l, "A", 2),
                        RTMAG = Dk(rtls_l, "RTMAG"), iy_save = Vk(rtls_l, "iy_save"),
                        K = Dk(rtls_l, "K"), K_CMD = Dk(rtls_l, "K_CMD"), STHROT = Bb(Get(rtls_l, "STHROT")),
                        MBO = Dk(rtls_l, "MBO"), MDOT = Dk(rtls_l, "MDOT"), KMIN = Dk(rtls_l, "KMIN"),
                        KMAX = Dk(rtls_l, "KMAX"), DELK_MAX = Dk(rtls_l, "DELK_MAX"), KMISS = Dk(rtls_l, "KMISS"),
                        RNG_TURN_PRED = Dk(rtls_l, "RNG_TURN_PRED")
                    };
                    // These results start at the sentinel, so only values the cycle computed are
                    // returned to the RTLS lexicon.
                    rd.RTHETA = rd.VGOD = rd.ERR = rd.ERR_C = NOSET;
                    peg.Rtls = rd;
                }
                // Nothing has been queued yet, so an exception from Cycle leaves p exactly as it
                // was.
                peg.Cycle(tnow, rnow, vnow, dvs, Mnow, VEXnow, ATRnow);

                // Cycle setting QPRIME is the only signal used to unlock the extra outputs written
                // below.
                bool SPECIAL = peg.QPRIME != NOSET;
                // On the first cycle, or when SPECIAL is true, keys that are only written under
                // this condition may be written and created.
                bool WRITE_ALL = fresh || SPECIAL;
                Writes w = new Writes();
                w.I(p, K_npass, peg.npass);
                w.B(p, K_upd, peg.upd, true); w.B(p, K_tp_ok, peg.tp_ok, true); w.B(p, K_mass_ok, peg.mass_ok, true); w.B(p, K_first, peg.first, true);
                // S queues the caller's original Structures with no comparison, so these are
                // rewritten on every cycle.
                w.S(p, K_tnow, a[0]); w.S(p, K_rnow, a[1]); w.S(p, K_vnow, a[2]); w.S(p, K_Mnow, a[4]); w.S(p, K_VEXnow, a[5]); w.S(p, K_ATRnow, a[6]);
                // TPRIME takes this cycle's time
                w.S(p, K_TPRIME, a[0]);
                w.B(p, K_S_INIT, peg.S_INIT, true); w.B(p, K_S_GDRDY, peg.S_GDRDY, true); w.B(p, K_SCONV, peg.SCONV, true);
                w.B(p, K_low_tw, peg.low_tw, true); w.B(p, K_SALT, peg.SALT, true); w.B(p, K_SPLANE, peg.SPLANE, true);
                w.I(p, K_KPHASE, peg.KPHASE); w.I(p, K_unconv, peg.unconv);
                w.D(p, K_TGO, peg.TGO, true); w.D(p, K_PHI, peg.PHI, true); w.D(p, K_TLAMC, peg.tlamc, true); w.D(p, K_VDMAG, peg.VDMAG, true);
                w.V(p, K_vgo, peg.vgo, true); w.V(p, K_lamc, peg.lamc, true); w.V(p, K_lamdc, peg.lamdc, true);
                w.List(tb_l, peg.TB, 0); w.List(tgo_l, peg.TGOA, 0); w.List(tau_l, peg.TAU, 0);
                w.List(vex_l, peg.VEXA, 0); w.List(la_l, peg.LA, 0); w.List(sa_l, peg.SA, 0); w.List(qa_l, peg.QA, 0);
                // With create set to fresh, these keys can be created only on the first cycle.
                // Afterwards they were required above, so only changed values are written.
                w.V(p, K_rbias, peg.rbias, fresh); w.V(p, K_omega, peg.omega, fresh); w.V(p, K_rgrav, peg.rgrav, fresh);
                w.D(p, K_TPREV, peg.TPREV, fresh);
                w.V(p, K_iy, peg.iy, fresh); w.V(p, K_rp, peg.rp, fresh); w.V(p, K_vp, peg.vp, fresh);
                w.D(p, K_TGOP, peg.TGOP, true); w.D(p, K_TP, peg.TP, true);
                // rd and ix are returned only on the first cycle or when SPECIAL is true, even
                // though they may have been read.
                if (WRITE_ALL) { w.V(p, K_rd, peg.rd, true); w.V(p, K_ix, peg.ix, true); }
                // Only the X component is compared with the sentinel; the whole vector was preset
                // together.
                if (peg.vd.X != NOSET) w.V(p, K_vd, peg.vd, true);
                if (peg.vmiss.X != NOSET) w.V(p, K_vmiss, peg.vmiss, true);
                // tal_rth being set is taken to mean that tal_cr and tal_tca were set too.
                if (peg.tal_rth != NOSET) { w.D(p, "tal_rth", peg.tal_rth, true); w.D(p, "tal_cr", peg.tal_cr, true); w.D(p, "tal_tca", peg.tal_tca, true); }
                if (SPECIAL)
                {
                    w.D(p, K_S, peg.S, true); w.D(p, K_L, peg.L, true); w.D(p, K_J, peg.J, true);
                    w.D(p, K_Q, peg.Q, true); w.D(p, K_JOL, peg.JOL, true); w.D(p, K_QPRIME, peg.QPRIME, true);
                    w.V(p, K_lam, peg.lam, true); w.V(p, K_lamd, peg.lamd, true);
                    w.D(p, K_LAMDMAG, peg.LAMDMAG, true); w.D(p, K_TLAM, peg.TLAM, true);
                    w.V(p, K_rthrust, peg.rthrust, true); w.V(p, K_vthrust, peg.vthrust, true);
                }
                if (rd != null)   // the RTLS data lexicon gets its results back
                {
                    // The RTLS results go back only on the first cycle or when SPECIAL is true. K
                    // and iy_save are written unconditionally within this block.
                    if (WRITE_ALL)
                    {
                        if (rd.RTHETA != NOSET) { w.D(rtls_l, "RTHETA", rd.RTHETA, true); w.B(rtls_l, "close", rd.close, true); }
                        if (rd.VGOD != NOSET) w.D(rtls_l, "VGOD", rd.VGOD, true);
                        if (rd.ERR != NOSET) w.D(rtls_l, "ERR", rd.ERR, true);
                        if (rd.ERR_C != NOSET) w.D(rtls_l, "ERR_C", rd.ERR_C, true);
                        w.D(rtls_l, "K", rd.K, true);
                        w.V(rtls_l, "iy_save", rd.iy_save, true);
                    }
                }
                // All queued lexicon writes, then all list writes, are applied here after every
                // check has passed.
                w.Apply();
            }
        }

        // Reading out kOS.

        static StringValue Key(string k) { return new StringValue(k); }

        /// <summary>
        /// Nested TAL and RTLS lookups also use Get, so their error messages read p["key"] as well.
        /// </summary>
        static Structure Get(Lexicon l, string k)
        {
            Structure v;
            if (!l.TryGetValue(Key(k), out v))
                throw new KeyNotFoundException("p[\"" + k + "\"] missing");
            return v;
        }

        static bool Has(Lexicon l, string k) { return l.ContainsKey(Key(k)); }

        /// <summary>
        /// This is the only reader that rejects NaN and infinity; Vc and Ii do not.
        /// </summary>
        static double Dd(Structure s)
        {
            ScalarValue v = s as ScalarValue;
            if (v == null) throw new InvalidCastException("a number was expected, not " + (s == null ? "null" : s.GetType().Name));
            double d = v.GetDoubleValue();
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new ArithmeticException("a number in p is not finite");
            return d;
        }

        /// <summary>
        /// The floor test and the range test mean 3.0 gives 3, while -0.5 or 3e9 throw.
        /// </summary>
        static int Ii(Structure s)
        {
            ScalarValue v = s as ScalarValue;
            if (v == null) throw new InvalidCastException("an integer was expected, not " + (s == null ? "null" : s.GetType().Name));
            double d = v.GetDoubleValue();
            if (d != Math.Floor(d) || Math.Abs(d) > int.MaxValue)
                throw new InvalidCastException("not an integer: " + d);
            return (int)d;
        }

        static bool Bb(Structure s)
        {
            BooleanValue v = s as BooleanValue;
            if (v == null) throw new InvalidCastException("a boolean was expected, not " + (s == null ? "null" : s.GetType().Name));
            return v.Value;
        }

        /// <summary>
        /// The components are copied as they are, with no finiteness check; callers check them
        /// where needed.
        /// </summary>
        static Vec3 Vc(Structure s)
        {
            Vector v = s as Vector;
            if (v == null) throw new InvalidCastException("a vector was expected, not " + (s == null ? "null" : s.GetType().Name));
            Vector3d d = v.ToVector3D();
            return new Vec3(d.x, d.y, d.z);
        }

        static double Dk(Lexicon l, string k) { return Dd(Get(l, k)); }
        static Vec3 Vk(Lexicon l, string k) { return Vc(Get(l, k)); }

        /// <summary>
        /// A present key holding a list of the wrong length throws ArgumentException, while a wrong
        /// type throws InvalidCastException.
        /// </summary>
        static ListValue Lst(Lexicon l, string k, int n)
        {
            ListValue v = Get(l, k) as ListValue;
            if (v == null) throw new InvalidCastException("p[\"" + k + "\"] is not a list");
            if (v.Count != n) throw new ArgumentException("p[\"" + k + "\"] has " + v.Count + " items, needs " + n);
            return v;
        }

        /// <summary>
        /// The items are converted through Dd, so each one must be a finite number.
        /// </summary>
        static double[] Arr(Lexicon l, string k, int n)
        {
            ListValue v = Lst(l, k, n);
            var o = new double[n];
            for (int i = 0; i < n; ++i) o[i] = Dd(v[i]);
            return o;
        }

        // --- Writing ---

        // Writes are collected first and applied together at the end, so a failure on the
        // way leaves p untouched. A value that reads back unchanged is not written, and a
        // missing key is only created where the caller allows it.
        class Writes
        {
            /// <summary>
            /// Entries at the same index across LexT, LexK and LexV form one pending lexicon write.
            /// </summary>
            public readonly List<Lexicon> LexT = new List<Lexicon>();
            public readonly List<StringValue> LexK = new List<StringValue>();
            public readonly List<Structure> LexV = new List<Structure>();
            /// <summary>
            /// Entries at the same index across ListT, ListI and ListV form one pending list-item
            /// write.
            /// </summary>
            public readonly List<ListValue> ListT = new List<ListValue>();
            public readonly List<int> ListI = new List<int>();
            public readonly List<Structure> ListV = new List<Structure>();

            static void Finite(double v, string k)
            {
                if (double.IsNaN(v) || double.IsInfinity(v))
                    throw new ArithmeticException("p[\"" + k + "\"] would not be a finite number");
            }

            // Keeps an integer where the current value is one and the new value is whole;
            // otherwise writes a double.
            static Structure Num(double v, Structure cur)
            {
                ScalarValue c = cur as ScalarValue;
                // For example, a current int 3 with a new value of 4.0 gives ScalarIntValue 4,
                // while 4.5 gives a double.
                if (c != null && c.IsInt && v == Math.Floor(v) && Math.Abs(v) < int.MaxValue)
                    return new ScalarIntValue((int)v);
                return new ScalarDoubleValue(v);
            }

            /// <summary>
            /// If a key were queued twice, the later entry would win, because Apply runs in queue
            /// order.
            /// </summary>
            void Put(Lexicon l, StringValue k, Structure v)
            {
                LexT.Add(l); LexK.Add(k); LexV.Add(v);
            }

            public void D(Lexicon l, string k, double v, bool create)
            {
                // Finiteness is checked first, so a non-finite value throws even when the key is
                // absent and creation is off.
                Finite(v, k);
                StringValue key = Key(k);
                Structure cur;
                // An absent key with creation off is skipped silently.
                if (!l.TryGetValue(key, out cur)) { if (create) Put(l, key, new ScalarDoubleValue(v)); return; }
                ScalarValue cs = cur as ScalarValue;
                // The comparison is numeric, so a stored int 3 and a new 3.0 count as equal and
                // nothing is written.
                if (cs != null && cs.GetDoubleValue() == v) return;
                Put(l, key, Num(v, cur));
            }

            public void I(Lexicon l, string k, int v)
            {
                StringValue key = Key(k);
                Structure cur;
                // A stored double with the same value is still rewritten, which turns it into an
                // int.
                if (l.TryGetValue(key, out cur)) { ScalarValue cs = cur as ScalarValue; if (cs != null && cs.IsInt && cs.GetIntValue() == v) return; }
                Put(l, key, new ScalarIntValue(v));
            }

            public void B(Lexicon l, string k, bool v, bool create)
            {
                StringValue key = Key(k);
                Structure cur;
                if (!l.TryGetValue(key, out cur)) { if (create) Put(l, key, new BooleanValue(v)); return; }
                BooleanValue cb = cur as BooleanValue;
                // A stored value of another type is replaced by a boolean.
                if (cb != null && cb.Value == v) return;
                Put(l, key, new BooleanValue(v));
            }

            public void V(Lexicon l, string k, Vec3 v, bool create)
            {
                Finite(v.X, k); Finite(v.Y, k); Finite(v.Z, k);
                StringValue key = Key(k);
                Structure cur;
                if (!l.TryGetValue(key, out cur)) { if (create) Put(l, key, new Vector(v.X, v.Y, v.Z)); return; }
                Vector cv = cur as Vector;
                // Equality is exact per component; any difference, however small, queues a write.
                if (cv != null) { Vector3d d = cv.ToVector3D(); if (d.x == v.X && d.y == v.Y && d.z == v.Z) return; }
                Put(l, key, new Vector(v.X, v.Y, v.Z));
            }

            /// <summary>
            /// It queues the Structure itself with no comparison or type conversion.
            /// </summary>
            public void S(Lexicon l, string k, Structure v) { Put(l, Key(k), v); }

            // An item of a kOS list is only written when its value changes.
            public void Elem(ListValue lv, int i, double v)
            {
                // The index is not range-checked here; the lists were checked for length by Lst.
                Finite(v, "list item " + i);
                ScalarValue cur = lv[i] as ScalarValue;
                if (cur != null && cur.GetDoubleValue() == v) return;
                ListT.Add(lv); ListI.Add(i); ListV.Add(Num(v, lv[i]));
            }

            public void List(ListValue lv, double[] a, int from)
            {
                // from lets a caller skip leading items; every call in Cycle passes 0.
                for (int i = from; i < a.Length; ++i) Elem(lv, i, a[i]);
            }

            public void Apply()
            {
                // The lexicon writes go first, then the list writes, each in queue order.
                for (int i = 0; i < LexT.Count; i++) LexT[i][LexK[i]] = LexV[i];
                for (int i = 0; i < ListT.Count; i++) ListT[i][ListI[i]] = ListV[i];
            }
        }
    }
}
