/*
 * Builds one TdHost from the CPU and fail callback, then registers five suffixes whose lambdas all
 * capture that same host, so setup, drawing, error, count and timing share its state.
 */
using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;

namespace TelviRia
{
    // Registers the situation displays' suffixes through the given add callback.
    public static class TdReg
    {
        public static TdHost Register(ICpu cpu, Action<string, ISuffix> add, Func<bool> fail)
        {
            TdHost h = new TdHost(cpu, fail);
            add("TDSETUP", new Suffix<StringValue>(() => h.Setup()));
            // TDDRAW takes a structure and two lexicons, and returns h.Draw's list.
            add("TDDRAW", new ThreeArgsSuffix<Structure, Lexicon, Lexicon, ListValue>((a, b, l) => h.Draw(a, b, l)));
            add("TDERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
            add("TDN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
            add("TDMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
            return h;
        }
    }
}
