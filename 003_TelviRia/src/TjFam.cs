using System;
using kOS.Safe.Encapsulation;
// The guidance core's environment and conversions (EntryCoproc.cs) under the names used here.
using TjEnv = TelviRia.TdEnv;
using Tjm = TelviRia.Tdm;

namespace TelviRia
{
    // Range tables for terminal guidance: a bank-angle family and a generator table, each
    // interpolated piece-wise linearly and clamped at both ends.
    public class TjFam
    {
        readonly TjEnv E;
        ListValue fam, gen;

        public TjFam(TjEnv e)
        {
            E = e;
        }

        // Reads the family table from the host.
        public void LoadFam()
        {
            fam = Tjm.Ls(E.Raw("EPR_FAM"));
        }

        // Reads the generator table from the host.
        public void LoadGen()
        {
            gen = Tjm.Ls(E.Raw("TAL_GEN"));
        }

        static double LD(ListValue l, int i)
        {
            return Tjm.D(l[i]);
        }

        // One row's column col at vr: the first stretch of stations (column 1) that holds vr,
        // piece-wise linear, clamped at both ends.
        public double FamAt(int mi, double vr, int col)
        {
            // Column 1 holds the stations, read in descending order: vr at or above the first
            // clamps to the first value, and vr at or below the last clamps to the last.
            ListValue m = Tjm.Ls(fam[mi]);
            ListValue orb = Tjm.Ls(m[1]);
            ListValue r = Tjm.Ls(m[col]);
            int n = orb.Count;
            // An empty station list gives 0 rather than an index fault.
            if (n == 0) return 0.0;
            if (vr >= LD(orb, 0)) return LD(r, 0);
            if (vr <= LD(orb, n - 1)) return LD(r, n - 1);
            // The clamps leave orb[0] > vr > orb[n-1], so the scan stops at or before n-1.
            int j = 1;
            while (!(LD(orb, j) <= vr)) j++;
            // j was bumped past the match: the row pair is j-1 -> j
            double fr = (LD(orb, j - 1) - vr) / Math.Max(LD(orb, j - 1) - LD(orb, j), 1e-9);
            // Stations 7000 and 6000 with vr 6500 give fr 0.5, halfway between the two values. The
            // 1e-9 floor keeps repeated stations from dividing by zero.
            return LD(r, j - 1) + (LD(r, j) - LD(r, j - 1)) * fr;
        }

        double FamBank(int i)
        {
            return LD(Tjm.Ls(fam[i]), 0);
        }

        // The family's range (column 4) at a bank angle, interpolated between the bracketing rows.
        public double TrajBankRange(double bank, double vr)
        {
            int nf = fam.Count;
            // Fewer than two rows give 0, even when one row exists.
            if (nf < 2) return 0.0;
            if (bank <= FamBank(0)) return FamAt(0, vr, 4);
            if (bank >= FamBank(nf - 1)) return FamAt(nf - 1, vr, 4);
            for (int j = 1; j < nf; j++)
                if (bank <= FamBank(j))
                {
                    double lo = FamBank(j - 1), hi = FamBank(j);
                    // Banks ascend by row: bank 25 between rows at 20 and 40 gives fr 0.25. The
                    // 1e-6 floor covers repeated banks.
                    double fr = (bank - lo) / Math.Max(hi - lo, 1e-6);
                    double rlo = FamAt(j - 1, vr, 4), rhi = FamAt(j, vr, 4);
                    return rlo + (rhi - rlo) * fr;
                }
            return FamAt(nf - 1, vr, 4);
        }

        // The generator table at one speed: binary search for the bracketing stations,
        // clamped at both ends.
        public double GenAt(int mi, double vr)
        {
            ListValue m = Tjm.Ls(gen[mi]);
            ListValue vrs = Tjm.Ls(m[1]);
            ListValue rag = Tjm.Ls(m[2]);
            int n = vrs.Count;
            if (vr >= LD(vrs, 0)) return LD(rag, 0);
            if (vr <= LD(vrs, n - 1)) return LD(rag, n - 1);
            double jlo = 0, jhi = n - 1;
            // Keeps vrs[jlo] > vr >= vrs[jhi] and halves the gap until the two indices are
            // adjacent.
            while (jhi - jlo > 1) { double mid = Math.Floor((jlo + jhi) / 2.0); if (LD(vrs, (int)mid) > vr) jlo = mid; else jhi = mid; }
            double jl = (int)jlo, jh = (int)jhi;
            // By that invariant the denominator is strictly positive.
            double fr = (LD(vrs, (int)jl) - vr) / (LD(vrs, (int)jl) - LD(vrs, (int)jh));
            return LD(rag, (int)jl) + (LD(rag, (int)jh) - LD(rag, (int)jl)) * fr;
        }

        double GenBank(int i)
        {
            return LD(Tjm.Ls(gen[i]), 0);
        }

        // The generator table's range at a bank angle; an exact bank match returns that row's value.
        public double GenBankRange(double bank, double vr)
        {
            int nb = gen.Count;
            if (nb < 2) return 0.0;
            if (bank <= GenBank(0)) return GenAt(0, vr);
            if (bank >= GenBank(nb - 1)) return GenAt(nb - 1, vr);
            for (int j = 1; j < nb; j++)
                if (bank <= GenBank(j))
                {
                    double hi = GenAt(j, vr);
                    // An exact match skips evaluating row j-1, since the blend would give the same
                    // value.
                    if (bank == GenBank(j)) return hi;
                    double lo = GenBank(j - 1);
                    double fr = (bank - lo) / Math.Max(GenBank(j) - lo, 1e-6);
                    double rlo = GenAt(j - 1, vr);
                    return rlo + (hi - rlo) * fr;
                }
            return GenAt(nb - 1, vr);
        }

        // Maps a family range onto the generator table's range at vr, projected linearly
        // past the family's rows in either direction.
        public double TalTrajRange(double vr, double rng)
        {
            int n = fam.Count;
            // Without two rows in each table there is no slope to map with, so the range passes
            // through unchanged.
            if (n < 2 || gen.Count < 2) return rng;
            // Floors the family's row gap in both projections.
            double mn = Tjm.D(E.Raw("TAL_GEN_GAP_MIN"));
            double rtop = FamAt(0, vr, 4);
            if (rng >= rtop)  // past the span's high end: project upward
            {
                double b0 = GenBankRange(FamBank(0), vr);
                double b1 = GenBankRange(FamBank(1), vr);
                // With rtop 1000, next row 800, b0 500 and b1 400, rng 1100 maps to 500 +
                // 100*100/200 = 550.
                return b0 + (rng - rtop) * (b0 - b1) / Math.Max(rtop - FamAt(1, vr, 4), mn);
            }
            double rbot = FamAt(n - 1, vr, 4);
            if (rng <= rbot)  // past the low end: project downward
            {
                double l0 = GenBankRange(FamBank(n - 1), vr);
                double l1 = GenBankRange(FamBank(n - 2), vr);
                return l0 - (rbot - rng) * (l1 - l0) / Math.Max(FamAt(n - 2, vr, 4) - rbot, mn);
            }
            // Family ranges fall with the row index. The first row at or below rng brackets it
            // with the row before.
            for (int j = 1; j < n; j++)
            {
                double rb = FamAt(j, vr, 4);
                if (rb <= rng)
                {
                    double ra = FamAt(j - 1, vr, 4);
                    double d = ra - rb, frac = 0.0;
                    if (Math.Abs(d) > 1e-9) frac = (ra - rng) / d;
                    double gb = GenBankRange(FamBank(j - 1), vr), gc = GenBankRange(FamBank(j), vr);
                    return gb + (gc - gb) * frac;
                }
            }
            return GenBankRange(FamBank(n - 1), vr);
        }
    }
}
