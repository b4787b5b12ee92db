using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;

namespace TelviRia
{
    // The coprocessor suffixes: RTPPD and RTM2 run the models; RTERROR, RTN
    // and RTMS report the last error, the run count and the mean time.
    public static class RtReg
    {
        /// <summary>
        /// Each call builds its own RtHost. The five suffixes added here share its count, time and
        /// error.
        /// </summary>
        public static RtHost Register(ICpu cpu, Action<string, ISuffix> add,
            Func<Structure, Vector3d> vin, Func<Vector3d, Structure> vout, Func<bool> fail)
        {
            RtHost h = new RtHost(fail);
            add("RTPPD", new OneArgsSuffix<Structure, ListValue>(l => h.Ppd(l), ""));
            add("RTM2", new OneArgsSuffix<Structure, ListValue>(l => h.M2(l, vin), ""));
            add("RTERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
            add("RTN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
            add("RTMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
            return h;
        }
    }
}
