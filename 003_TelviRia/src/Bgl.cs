/*
 * Scores each point of pts against every entry of BGL_SITES, then merges runs of equal winners
 * into speed windows. Run turns each point into ground values {speed, latitude, longitude,
 * heading, X} and picks a mode. It then predicts an end point from the table Mt or, when holding,
 * from HoldMt, and Point keeps the site with the best margin. gp, md and best are parallel lists
 * with one entry per point, and Windows fills cont0, yaw, early and mdl from them. HoldMt needs
 * gp[k] and sn to be set already.
 */
using System;
using System.Collections.Generic;

namespace TelviRia {

    public class Bgl
    {
        private readonly PadC C;

        public Bgl(PadC c, List<FtsPt> p) { C = c; pts = p; }
        public Bgl(PadC c, List<FtsPt> p, ArdSnap s) { C = c; pts = p; sn = s; }

        /// <summary>
        /// Returns {distance, initial bearing} with all angles in degrees, as with every KM call.
        /// The haversine angle becomes a distance via BGL_RKM and BGL_RAD. Adding 360 before Mod
        /// turns a negative bearing such as -90 into 270.
        /// </summary>
        private double[] Gc(double la1, double lo1, double la2, double lo2) {
            double a = Math.Pow(KM.Sin((la2 - la1) / 2), 2) + KM.Cos(la1) * KM.Cos(la2) * Math.Pow(KM.Sin((lo2 - lo1) / 2), 2);
            double b = KM.Atan2(KM.Sin(lo2 - lo1) * KM.Cos(la2), KM.Cos(la1) * KM.Sin(la2) - KM.Sin(la1) * KM.Cos(la2) * KM.Cos(lo2 - lo1));
            return new double[]{ 2 * C.BGL_RKM * KM.Asin(Math.Min(1, Math.Sqrt(a))) / C.BGL_RAD, KM.Mod(b + 360, 360) };
        }

        /// <summary>
        /// Returns {lat, lon, arrival heading} after moving distance d along bearing brg. The
        /// arrival heading is the bearing from the destination back to the start, turned by 180.
        /// Longitude is not wrapped.
        /// </summary>
        private double[] Dest(double la, double lo, double brg, double d) {
            double a = d / C.BGL_RKM * C.BGL_RAD;
            double b = KM.Asin(Math.Min(1, Math.Max(-1, KM.Sin(la) * KM.Cos(a) + KM.Cos(la) * KM.Sin(a) * KM.Cos(brg))));
            double c = lo + KM.Atan2(KM.Sin(brg) * KM.Sin(a) * KM.Cos(la), KM.Cos(a) - KM.Sin(la) * KM.Sin(b));
            return new double[]{ b, c, KM.Mod(Gc(b, c, la, lo)[1] + 180, 360) };
        }

        /// <summary>
        /// Maps any angle to [-180, 180). The second Mod handles negative remainders: 190 gives
        /// -170, and -540 gives -180.
        /// </summary>
        private static double Wrap(double a) { return KM.Mod(KM.Mod(a + 180, 360) + 360, 360) - 180; }

        /// <summary>
        /// vi is vv minus the rotation term of rate W about Z, and the heading is atan2 of vi's
        /// east and north components. The longitude subtracts the rotation W·BGL_RAD·t, and slot 4
        /// is left for X.
        /// </summary>
        private double[] Ground(double t, Vec3 rr, Vec3 vv) {
            double W = C.ARD_W;
            double la = KM.Atan2(rr.Y, rr.X), lat = KM.Asin(rr.Z / rr.Mag);
            Vec3 vi = new Vec3(vv.X + W * rr.Y, vv.Y - W * rr.X, vv.Z);
            Vec3 eE = new Vec3(-KM.Sin(la), KM.Cos(la), 0);
            Vec3 eN = new Vec3(-KM.Sin(lat) * KM.Cos(la), -KM.Sin(lat) * KM.Sin(la), KM.Cos(lat));
            return new double[]{ vv.Mag, lat, la - W * C.BGL_RAD * t, KM.Mod(KM.Atan2(Vec3.Dot(vi, eE), Vec3.Dot(vi, eN)) + 360, 360), 0 };
        }

        /// <summary>
        /// BGL_MXK 1 gives the plain height over BGL_RKM. BGL_MXK 2 gives the apoapsis height,
        /// using the vis-viva semi-major axis and an eccentricity taken from |r×v|². Any other
        /// value subtracts an offset interpolated in BGL_HB_N by vi.
        /// </summary>
        private double X(Vec3 rr, Vec3 vv, double vi) {
            double d = rr.Mag / 1000 - C.BGL_RKM;
            if (C.BGL_MXK == 1) return d;
            if (C.BGL_MXK == 2) {
                double a = 1 / (2 / rr.Mag - vv.SqrMag / C.BGL_MU);
                double e = Math.Sqrt(Math.Max(0, 1 - Vec3.Cross(rr, vv).SqrMag / (C.BGL_MU * a)));
                return a * (1 + e) / 1000 - C.BGL_RKM;
            }
            double[] f = C.BGL_HB_N; int n = f.Length;
            // Clamping just below n − 1 keeps k + 1 inside the table. With HB0 = 0, HB1 = 100 and
            // vi = 250, u = 2.5 and the offset lies halfway between f[2] and f[3].
            double u = Math.Min(Math.Max((vi - C.BGL_HB0) / C.BGL_HB1, 0), n - 1.000001);
            int k = (int)Math.Floor(u);
            return d - (f[k] + (u - k) * (f[k + 1] - f[k]));
        }

        private static int Yix(double y) { return y == -2 ? 3 : (y == 2 ? 4 : (int)(y + 1)); }

        /// <summary>
        /// Bilinear lookup over BGL_MG = {vi2 origin, step, count, xx origin, step, count}. Each
        /// node stores four values, so the next xx node is 4 entries on and the next vi2 row is
        /// g[5]·4 entries on. The result is {distance, bearing offset, heading offset, speed}, the
        /// layout Point reads.
        /// </summary>
        private double[] Mt(double y, double vi2, double xx) {
            double[] g = C.BGL_MG; double[] A = C.BGL_MT[Yix(y)];
            double u = Math.Min(Math.Max((vi2 - g[0]) / g[1], 0), g[2] - 1.000001);
            double w = Math.Min(Math.Max((xx - g[3]) / g[4], 0), g[5] - 1.000001);
            double iu = Math.Floor(u), iw = Math.Floor(w); u -= iu; w -= iw;
            // For example, g[5] = 3, u = 1.25 and w = 0.5 give i = 12 and j = 24, leaving
            // fractions 0.25 and 0.5.
            int i = (int)KM.Round((iu * g[5] + iw) * 4);
            int j = (int)KM.Round(i + g[5] * 4);
            double[] r = new double[4];
            for (int k = 0; k <= 3; k++) r[k] = (1 - u) * ((1 - w) * A[i + k] + w * A[i + 4 + k]) + u * ((1 - w) * A[j + k] + w * A[j + 4 + k]);
            return r;
        }

        /// <summary>
        /// When both spans are present, BGL_OUTER takes their union; otherwise each bound is
        /// interpolated. When one is missing, the other is kept only if f lies within push of its
        /// side; otherwise null means no span.
        /// </summary>
        private double[] Mix(double[] sa, double[] sb, double f, double push) {
            if (sa != null && sb != null) {
                if (C.BGL_OUTER) return new double[]{ Math.Min(sa[0], sb[0]), Math.Max(sa[1], sb[1]) };
                return new double[]{ sa[0] + f * (sb[0] - sa[0]), sa[1] + f * (sb[1] - sa[1]) };
            }
            if (sa != null && f <= push) return sa;
            if (sb != null && 1 - f <= push) return sb;
            return null;
        }

        // ---- file structure reads
        private static double N(object o) { return KLex.Num(o, "bgl"); }
        private static List<object> Lst(object o) { return (List<object>)o; }
        /// <summary>
        /// A negative low bound in tp[1] marks that there is no span at index k.
        /// </summary>
        private static double[] Ray(List<object> tp, int k) { return N(Lst(tp[1])[k]) < 0 ? null : new double[]{ N(Lst(tp[1])[k]), N(Lst(tp[2])[k]) }; }

        /// <summary>
        /// BGL_REL must ascend. The loop finds R[i] ≤ rel &lt; R[i+1], and a rel equal to the last
        /// grid value takes the last ray directly.
        /// </summary>
        private double[] AtRel(List<object> tp, double rel) {
            double[] R = C.BGL_REL; int m = R.Length;
            if (rel < R[0] || rel > R[m - 1]) return null;
            int i = 0; while (i < m - 1 && R[i + 1] <= rel) i++;
            if (i >= m - 1) return Ray(tp, m - 1);
            return Mix(Ray(tp, i), Ray(tp, i + 1), (rel - R[i]) / (R[i + 1] - R[i]), C.BGL_RELPUSH);
        }

        /// <summary>
        /// BGL_FP[br] entries must ascend by the speed held at index 0. Speeds beyond either end
        /// use that end entry instead of null.
        /// </summary>
        private double[] Span(int br, double vi, double rel) {
            List<object> F = Lst(C.BGL_FP[br]); int n = F.Count;
            if (vi <= N(Lst(F[0])[0])) return AtRel(Lst(F[0]), rel);
            if (vi >= N(Lst(F[n - 1])[0])) return AtRel(Lst(F[n - 1]), rel);
            int i = 0; while (N(Lst(F[i + 1])[0]) <= vi) i++;
            double va = N(Lst(F[i])[0]), vb = N(Lst(F[i + 1])[0]);
            return Mix(AtRel(Lst(F[i]), rel), AtRel(Lst(F[i + 1]), rel), (vi - va) / (vb - va), C.BGL_VIPUSH);
        }

        /// <summary>
        /// The margin is positive only inside the span widened by push on both sides. For example,
        /// span [100, 300], push 10 and d = 120 give min(30, 190) = 30.
        /// </summary>
        private double Margin(int br, double vi, double rel, double d, double push) {
            double[] sp = Span(br, vi, rel);
            return sp == null ? C.BGL_NONE : Math.Min(d - sp[0] + push, sp[1] + push - d);
        }

        /// <summary>
        /// Returns the distance along bearing th12 to where the track enters the dco circle around
        /// the site, or −1 if it never does. al is the cross-track angle, ph is the along-track
        /// angle to the closest point (negative when the site lies behind), and ps is half the
        /// chord. The entry point ph − ps is clamped to 0 when already inside.
        /// </summary>
        private double EarlyX(double la, double lo, double th12, List<object> st, double dco) {
            double[] cs = Gc(la, lo, N(st[1]), N(st[2]));
            double db = cs[0] / C.BGL_RKM * C.BGL_RAD, dd = dco / C.BGL_RKM * C.BGL_RAD, th2 = cs[1];
            double dn = th2 - th12;
            double al = KM.Asin(Math.Max(-1, Math.Min(1, KM.Sin(db) * KM.Sin(dn))));
            if (Math.Abs(al) > dd) return -1;
            double ph = KM.Acos(Math.Max(-1, Math.Min(1, KM.Cos(db) / KM.Cos(al))));
            if (KM.Cos(dn) < 0) ph = -ph;
            double ps = KM.Acos(Math.Max(-1, Math.Min(1, KM.Cos(dd) / KM.Cos(al))));
            if (ph + ps < 0) return -1;
            return Math.Max(0, ph - ps) / C.BGL_RAD * C.BGL_RKM;
        }

        private object[] Point(double la, double lo, double hd, double vi2, double y, int mdd, double[] mt, double push) {
            double bb = hd + mt[1];
            double[] hdp = Dest(la, lo, bb, mt[0]);
            double th12 = hdp[2] + mt[2];
            // The branch is 2 for yaw ±2, 1 for any other non-zero yaw, and 0 for zero yaw.
            int br = 0; if (Math.Abs(y) == 2) br = 2; else if (y != 0) br = 1;

            // all sites, strict greater, first wins
            object[] bb2 = new object[3]{ C.BGL_NONE, "NONE", false };
            foreach (object site in C.BGL_SITES) {
                List<object> st = Lst(site);
                double[] gc = Gc(hdp[0], hdp[1], N(st[1]), N(st[2]));
                double m = Margin(br, mt[3], Wrap(gc[1] - th12), gc[0], push);
                bool se = false;
                if (mdd == 2) {
                    // Mode 2 also tries the circle entry point, interpolating speed and heading
                    // offset by the fraction fe. A better margin there marks the site as early.
                    double xe = EarlyX(la, lo, bb, st, C.CNT_DCO);
                    if (xe >= 0 && xe < mt[0]) {
                        double fe = 0; if (mt[0] > 0) fe = xe / mt[0];
                        double[] pe = Dest(la, lo, bb, xe);
                        double[] gce = Gc(pe[0], pe[1], N(st[1]), N(st[2]));
                        double me = Margin(br, vi2 + fe * (mt[3] - vi2), Wrap(gce[1] - (pe[2] + fe * mt[2])), gce[0], push);
                        if (me > m) { m = me; se = true; }
                    }
                }
                if (m > (double)bb2[0]) bb2 = new object[]{ m, (string)st[0], se };
            }
            return bb2;
        }

        // ---- the held entry
        private ArdSnap sn;

        /// <summary>
        /// Builds Mt's four-value layout from the end state that CntHold.Fly returns. The values
        /// are distance and bearing from gp[k], heading change at arrival, and speed; the method
        /// returns null when Fly does.
        /// </summary>
        public double[] HoldMt(int k, int lit, int rs) {
            FtsPt q = pts[k];
            Vec3 pl = (q.lamc + (q.t - q.tlamc) * q.lamdc).Normalized;
            string tc;
            double[] o = CntHold.Fly(C, C.HOLD, lit, rs, q.t, q.r, q.v, q.et, sn.mc - q.om, sn.res, sn.f1, sn.vex, q.om, pl, out tc);
            if (o == null) return null;
            double[] g = gp[k];
            double[] G = Ground(o[0], new Vec3(o[1], o[2], o[3]), new Vec3(o[4], o[5], o[6]));
            double[] s = Gc(g[1], g[2], G[1], G[2]);
            double hg = KM.Mod(Gc(G[1], G[2], g[1], g[2])[1] + 180, 360);
            return new double[]{ s[0], Wrap(s[1] - g[3]), Wrap(G[3] - hg), G[0] };
        }

        // ---- the detectors
        private readonly List<FtsPt> pts;
        public List<double[]> gp = new List<double[]>();
        public List<int> md = new List<int>();
        public List<object[]> best = new List<object[]>();
        public int u;

        private int Sel(Vec3 rr, Vec3 vv) {
            if (Vec3.Dot(rr.Normalized, vv) > C.CNT_HDOT_MODE1) return 1;
            if (vv.Mag > C.CNT_VI_MIN_DROOP) return 0;
            return 2;
        }

        /// <summary>
        /// Phase 0 appends the point's ground data, its mode and a BGL_NONE best, so list index k
        /// always matches pts.
        /// </summary>
        public void Run() {
            int n = C.BGL_YAWS.Length;
            for (int k = 0; k < pts.Count; k++) {
                int ph = 0;
                do {
                    u++;
                    if (ph == 0) {
                        FtsPt q = pts[k];
                        double[] g = Ground(q.t, q.r, q.v);
                        g[4] = X(q.r, q.v, g[0]);
                        gp.Add(g);
                        int md0 = Sel(q.r, q.v);
                        if (md0 == 0 && g[0] < C.BGL_V2) md0 = 1;
                        md.Add(md0);
                        best.Add(new object[]{ C.BGL_NONE, "NONE", 0.0, false });
                    }
                    int m = md[k];
                    // Hold runs as mode 2 for this pass, while md keeps the stored mode. Mode 0 is
                    // never scored, and mode 2 is scored only at yaw 0.
                    bool hold = C.BGL_HOLD && sn != null && (m == 2 || (m == 1 && C.CNT_LATE_M2 && gp[k][0] >= C.CNT_LATE_M2_VI));
                    if (hold) m = 2;
                    double y = C.BGL_YAWS[ph];
                    if (m == 1 || (m != 0 && y == 0)) {
                        double[] g = gp[k];
                        object[] r = null;
                        if (hold) {
                            // lit/2 gives 0, 1 and 2, with +1 for even lit and −1 for odd. The
                            // table is used only if all six tries return null.
                            for (int lit = 0; lit < 6; lit++) {
                                double[] mt = HoldMt(k, lit / 2, lit % 2 == 0 ? 1 : -1);
                                if (mt == null) continue;
                                object[] r2 = Point(g[1], g[2], g[3], g[0], y, m, mt, C.BGL_PUSH2);
                                if (r == null || (double)r2[0] > (double)r[0]) r = r2;
                            }
                        }
                        if (r == null) r = Point(g[1], g[2], g[3], g[0], y, m, Mt(y, g[0], g[4]), C.BGL_PUSH);
                        object[] o = best[k];
                        double sc = (double)o[0];
                        // A yaw ±2 result must beat a non-negative winner of another yaw by
                        // BGL_Y20_PREF.
                        if (Math.Abs(y) == 2 && Math.Abs((double)o[2]) != 2 && (double)o[0] >= 0) sc += C.BGL_Y20_PREF;
                        if ((double)r[0] > sc) best[k] = new object[]{ r[0], r[1], y, r[2] };
                    }
                    // Unless m is 1 after the hold override, only BGL_YAWS[0] is tried.
                    ph++;
                    while (ph < n && m != 1) ph++;
                } while (ph < n);
            }
            Windows();
        }

        /// <summary>
        /// Returns the speed at the boundary between two points. Where the margins change sign, the
        /// zero crossing is interpolated; speeds 1000 and 1100 with margins 20 and −5 give 1080.
        /// Otherwise the midpoint is used.
        /// </summary>
        private double Edge(int ka, int kb) {
            int n = best.Count;
            if (ka < 0) return gp[0][0]; if (kb >= n) return gp[n - 1][0] + 1;
            double a = gp[ka][0], bb = gp[kb][0];
            double sa = (double)best[ka][0], sb = (double)best[kb][0];
            if ((sa >= 0 && sb < 0) || (sa < 0 && sb >= 0))
                if (sa > C.BGL_NONE && sb > C.BGL_NONE) return a + sa / (sa - sb) * (bb - a);
            return 0.5 * (a + bb);
        }

        private static bool Same(object a, object b) {
            if (a is string) return String.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
            if (a is bool) return (bool)a == (bool)b;
            return (double)a == (double)b;
        }

        public List<object> cont0 = new List<object>();
        public List<object> yaw = new List<object>(), early = new List<object>(), mdl = new List<object>();

        private void Windows() {
            int n = best.Count; int i = 0;
            while (i < n) {
                if ((double)best[i][0] >= 0) {
                    // A window extends while the next margin is non-negative with the same site,
                    // yaw, early flag and mode. Each window adds its start speed, end speed and
                    // site to cont0.
                    int e = i;
                    while (e + 1 < n && (double)best[e + 1][0] >= 0 && Same(best[e + 1][1], best[i][1]) && Same(best[e + 1][2], best[i][2]) && Same(best[e + 1][3], best[i][3]) && md[e + 1] == md[i]) e++;
                    cont0.Add(Edge(i - 1, i));
                    cont0.Add(Edge(e, e + 1));
                    cont0.Add(best[i][1]);
                    yaw.Add(best[i][2]);
                    early.Add(best[i][3]);
                    mdl.Add(md[i]);
                    i = e + 1;
                } else i++;
            }
        }

        public KLex Result() {
            KLex o = new KLex();
            List<object> g = new List<object>();
            foreach (double[] q in gp) g.Add(new List<object>{ q[0], q[1], q[2], q[3], q[4] });
            o["gp"] = g;
            List<object> m = new List<object>(); foreach (int q in md) m.Add(q); o["md"] = m;
            List<object> b = new List<object>();
            // Yaw is held as a double and converted to int here.
            foreach (object[] q in best) b.Add(new List<object>{ q[0], q[1], q[2] is double ? (object)(int)(double)q[2] : q[2], q[3] });
            o["best"] = b;
            o["u"] = u; o["cont0"] = cont0;
            List<object> yw = new List<object>();
            foreach (object q in yaw) yw.Add((int)(double)q); o["yaw"] = yw;
            o["early"] = early; o["mdl"] = mdl;
            return o;
        }
    }
}
