/*
 * Plain data holders for a simulation schedule. SimStep describes one timed entry with its offset,
 * spread and target fields, and SimTemplate groups steps under a name and the points where it
 * applies. SimPointDef lists candidate names for a point, and SimPick holds one chosen entry with
 * its due and expiry times. SimStep and SimTemplate set their optional fields through small
 * methods that return the same object, so a declaration can be written as one chained expression.
 */
using System;

namespace TelviRia
{
    public sealed class SimPick
    {
        public string Code;
        public string Target;
        public string Value;
        public string Mode;
        public string Src;
        public double Due;
        public double Expire;
        public bool Offered;
        public int Dbl;
        public int Opt;

        /// <summary>
        /// MemberwiseClone gives a shallow copy; every field is a string or a value type, so
        /// assigning fields on the copy does not change the original.
        /// </summary>
        public SimPick Copy() { return (SimPick)MemberwiseClone(); }

        /// <summary>
        /// Gap starts at -1 and Wait at empty until they are set.
        /// </summary>
        public double Gap = -1;
        public string Wait = "";
    }

    public sealed class SimStep
    {
        public double Offset;
        public double Spread;
        public string Code;
        public string Target;
        public string Value;
        public string Mode;
        public int MinLevel;
        public int Opt;
        public bool IsSoft;
        public string WaitPoint = "";

        public SimStep(double o, string c, string t, string v, string m)
        {
            Offset = o; Code = c; Target = t; Value = v; Mode = m;
        }

        /// <summary>
        /// Each of these setters returns this, so new SimStep(...).Sp(2).Lv(1).Soft() sets three
        /// fields in one expression.
        /// </summary>
        public SimStep Sp(double sp) { Spread = sp; return this; }
        public SimStep Lv(int lv) { MinLevel = lv; return this; }
        public SimStep Soft() { IsSoft = true; return this; }
        public SimStep Op(int o) { Opt = o; return this; }
        public SimStep After(string p) { WaitPoint = p; return this; }
    }

    public sealed class SimTemplate
    {
        public string Name;
        public string Point;
        public string Trains;
        public int MinLevel;
        public int Rev;
        public bool OrbitOnly;
        public SimStep[] Steps;
        public string Progs = "";

        public SimTemplate(string n, string p, int lv, string trains, params SimStep[] s)
        {
            Name = n; Point = p; MinLevel = lv; Trains = trains; Steps = s;
        }

        public SimTemplate In(string progs) { Progs = progs; return this; }
        public SimTemplate Revs(int r) { Rev = r; return this; }
        public SimTemplate Orbit() { OrbitOnly = true; return this; }

        // whether point is one of the space-separated words of Point
        public bool At(string point)
        {
            // Padding both sides with spaces makes the match word-bounded: with Point "A BC",
            // At("B") looks for " B " in " A BC " and fails, while At("BC") succeeds.
            return (" " + Point + " ").IndexOf(" " + point + " ", StringComparison.Ordinal) >= 0;
        }
    }

    public sealed class SimPointDef
    {
        public string Name;
        public string Progs;
        public int MinLevel;
        public double Shift;
        public string[] Cands;

        public SimPointDef(string n, string p, int lv, double sh, params string[] c)
        {
            Name = n; Progs = p; MinLevel = lv; Shift = sh; Cands = c;
        }
    }
}
