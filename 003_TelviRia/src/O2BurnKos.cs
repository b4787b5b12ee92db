using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Suffixed;
using UnityEngine;
using KSP.UI.Screens;

namespace TelviRia
{
    // kOS bridge for O2Burn.
    //   ARM(refs)    refs = the 21 constants off the GUIDE row, one ordered
    //                list: axis x3, three arm values, cut, taper s, taper
    //                dt k, dtm decay, hold dv, hold tgo, guard x2, axis min
    //                degrees, aim freeze, freezemeas flag, freezemeas,
    //                meas clamp rad/s, ffo, log cadence
    //   SENSE(s)     s = the 23 ship samples
    // Every call answers a failure with the string "error <what>".
    public static class O2BurnKos
    {
        static readonly O2Burn B = new O2Burn();
        static int sense;
        static double senseRatio;
        static double D(Structure s)
        {
            ScalarValue k = s as ScalarValue;
            if (k == null)
                throw new Exception("not a number");
            double v = k.GetDoubleValue();
            if (double.IsNaN(v) || double.IsInfinity(v))
                throw new Exception("not finite");
            return v;
        }
        static double[] Take(ListValue l, int n)
        {
            if (l == null || l.Count < n)
                throw new Exception("the list has " + (l == null ? 0 : l.Count)
                                    + " items, wants " + n);
            double[] o = new double[n];
            int i = 0;
            foreach (Structure s in l)
            {
                if (i >= n) break;
                o[i++] = D(s);
            }
            return o;
        }
        static ListValue Mk(params object[] v)
        {
            ListValue l = new ListValue();
            foreach (object o in v)
            {
                if (o is string) l.Add(new StringValue((string)o));
                else if (o is bool) l.Add(new BooleanValue((bool)o));
                else l.Add(ScalarValue.Create(Convert.ToDouble(o)));
            }
            return l;
        }

        /// <summary>
        /// Arms the burn from the 21 constants off the GUIDE row. The list is
        /// fully read before any state is touched.
        /// </summary>
        public static Structure Arm(ListValue l)
        {
            try
            {
                double[] v = Take(l, 21);
                B.Cut = v[6]; B.TaperS = v[7]; B.TaperDtK = v[8];
                B.DtmDecay = v[9]; B.HoldDv = v[10]; B.HoldTgo = v[11];
                B.GuardK = v[12]; B.GuardS = v[13];
                B.AxisMin = v[14];                      // degrees; 0 freezes none
                B.AimFreezeV = v[15];                   // rad/s lockout, 0 off
                B.FrzMeas = v[16] != 0.0; B.FrzMeasV = v[17];  // measured track
                B.FrzMeasMax = v[18];                   // the clamp, rad/s
                B.Ffo = v[19] != 0.0;
                B.LogTicks = (int)Math.Round(v[20]);
                // LogTicks 0 would divide by zero in the scan
                if (B.LogTicks < 1) B.LogTicks = 1;
                B.Arm(new double[] { v[0], v[1], v[2] }, v[3], v[4], v[5]);
                // reset here, so the first sense drives the clock
                sense = 0; senseRatio = 0;
                return BooleanValue.True;
            }
            catch (Exception ex)
            {
                return new StringValue("error " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        static ListValue SenseOut()
        {
            return Mk(sense, senseRatio, B.Hold ? 1 : 0,
                      B.Vgo[0], B.Vgo[1], B.Vgo[2]);
        }
        /// <summary>
        /// The ship half of the sample alone: the verdict, the ratio, the
        /// burning flag and vgo.
        /// </summary>
        public static Structure Sense(ListValue l)
        {
            try
            {
                if (!B.Armed)
                    return new StringValue("error not armed");
                sense = B.Sense(Take(l, 23));
                senseRatio = B.ScalarRatio;
                return SenseOut();
            }
            catch (Exception ex)
            {
                return new StringValue("error " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Sets vgo directly, without a sense.
        /// </summary>
        public static Structure SetVgo(ListValue l)
        {
            try
            {
                B.SetVgo(Take(l, 3));
                return BooleanValue.True;
            }
            catch (Exception ex)
            {
                return new StringValue("error " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        static ListValue Out()
        {
            return Mk(B.Why, B.Thr, B.Along, B.AimDir[0], B.AimDir[1], B.AimDir[2],
                      B.Tl[0], B.Tl[1], B.Tl[2], B.Events, B.Tpr, B.Dtm, B.N,
                      B.FrzAlong, B.AngOl, B.AngTl,
                      B.DirF[0], B.DirF[1], B.DirF[2],
                      B.AAv, sense, senseRatio, B.Hold ? 1 : 0);
        }
        public static Structure Decide()
        {
            try
            {
                if (!B.Armed)
                    return new StringValue("error not armed");
                B.Decide();
                return Out();
            }
            catch (Exception ex)
            {
                return new StringValue("error " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        // The whole per-tick job in one command: sense, then decide.
        public static Structure Step(ListValue l)
        {
            try
            {
                if (!B.Armed)
                    return new StringValue("error not armed");
                sense = B.Sense(Take(l, 23));
                senseRatio = B.ScalarRatio;
                B.Decide();
                return Out();
            }
            catch (Exception ex)
            {
                return new StringValue("error " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        public static Structure State()
        {
            try
            {
                if (!B.Armed)
                    return new StringValue("error not armed");
                double ALONG = B.AlongNow();
                return Mk(B.Vgo[0], B.Vgo[1], B.Vgo[2], B.Sens[0], B.Sens[1], B.Sens[2],
                          B.Tot, B.Dtm, B.Hold ? 1 : 0, B.Tguard,
                          B.Aav, B.T0, ALONG, B.N, B.Tprev,
                          B.HasGuard ? 1 : 0,                            // the 16th
                          B.Hdir[0], B.Hdir[1], B.Hdir[2]);              // the 17th
            }
            catch (Exception ex)
            {
                return new StringValue("error " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        public static Structure Drop()
        {
            B.Armed = false;
            return BooleanValue.True;
        }
    }
}
