/*
 * Registers the RTLS glide suffixes on one GrHost, which holds the state they share. GRSETUP
 * stores the setup value; GRNZ, GRFCS and GRAFN each call Step with their own mode; GRERROR, GRN
 * and GRMS read the host's last error, its count of good calls and its mean time per call.
 */
using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Execution;

namespace TelviRia
{
    // Suffix registration for the RTLS glide helper, one suffix per mode. Returns the host.
    public static class GrReg
    {
        public static GrHost Register(ICpu cpu, Action<string, ISuffix> add, Func<bool> fail)
        {
            var h = new GrHost(cpu, fail);
            add("GRSETUP", new OneArgsSuffix<StringValue, ListValue>(h.Setup));
            // Each step suffix fails until GRSETUP has succeeded, because the setup value starts
            // as NaN.
            add("GRNZ", new OneArgsSuffix<Structure, ListValue>(l => h.Step(GrIn.MODE_NZ, l)));
            add("GRFCS", new OneArgsSuffix<Structure, ListValue>(l => h.Step(GrIn.MODE_FCS, l)));
            add("GRAFN", new OneArgsSuffix<Structure, ListValue>(l => h.Step(GrIn.MODE_AFN, l)));
            add("GRERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
            add("GRN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
            add("GRMS", new Suffix<StringValue>(() => new StringValue(h.Ms())));
            return h;
        }
    }
}
