/*
 * Registers the O2 family of kOS suffixes through a caller-supplied add callback, binding each
 * name to a lambda over one of three host objects created per call. The draw, view and O2G
 * suffixes all share the single OdHost h, while the maneuver and orbit suffixes each get their own
 * host. Because the lambdas capture these hosts, state left by a setup call is what later calls
 * and the error and count getters read. Only the OdHost is returned.
 */
using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace TelviRia
{
    public static class OdReg
    {
        /// <summary>
        /// Each call builds fresh hosts, so names added here reach only the hosts created in this
        /// call.
        /// </summary>
        public static OdHost Register(Action<string, ISuffix> add)
        {
            var h = new OdHost();
            // In kOS suffix generics the first type argument is the return type, so O2SETUP takes
            // a lexicon and returns a string. The getters below read h's properties at call time,
            // not at registration.
            add("O2SETUP", new OneArgsSuffix<StringValue, Lexicon>(a => h.Setup(a)));
            add("O2DRAW", new TwoArgsSuffix<StringValue, Lexicon, Lexicon>((a, b) => h.Draw(a, b)));
            add("O2ERROR", new Suffix<StringValue>(() => new StringValue(h.Error)));
            add("O2N", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N)));
            add("O2MS", new Suffix<StringValue>(() => new StringValue(h.Ms())));

            // The V-prefixed suffixes use the same h as O2SETUP and O2DRAW, so all of them share
            // its state.
            add("O2VSETUP", new OneArgsSuffix<StringValue, Lexicon>(a => h.VSetup(a)));
            add("O2VIEW", new ThreeArgsSuffix<ScalarValue, Lexicon, Lexicon, Lexicon>((a, b, c) => h.View(a, b, c)));
            add("O2VERROR", new Suffix<StringValue>(() => new StringValue(h.VError)));
            add("O2VN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.VNn)));
            add("O2VMS", new Suffix<StringValue>(() => new StringValue(h.VMs())));
            add("O2VLN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.LN)));
            add("O2VLMS", new Suffix<StringValue>(() => new StringValue(h.LMs())));
            add("O2VLERROR", new Suffix<StringValue>(() => new StringValue(h.LError)));

            // O2GLB returns a scalar from a scalar, two lists and a lexicon, all handed straight
            // to h.
            add("O2GSETUP", new OneArgsSuffix<StringValue, Lexicon>(a => h.GSetup(a)));
            add("O2GLB", new ThreeArgsSuffix<ScalarValue, ListValue, ListValue, Lexicon>((a, b, c) => h.Glb(a, b, c)));
            add("O2GERROR", new Suffix<StringValue>(() => new StringValue(h.GError)));
            add("O2GMS", new Suffix<StringValue>(() => new StringValue(h.GMs())));

            // Maneuver suffixes get their own host, so their Error and N stay apart from h's.
            var mh = new O2MnvrHost();
            add("O2MNVR", new OneArgsSuffix<Structure, Lexicon>(a => mh.Build(a)));
            add("O2MNVRERROR", new Suffix<StringValue>(() => new StringValue(mh.Error)));
            add("O2MNVRN", new Suffix<ScalarValue>(() => ScalarValue.Create(mh.N)));
            add("O2MNVRMS", new Suffix<StringValue>(() => new StringValue(mh.Ms())));

            var oh = new O2OrbitHost();
            add("O2ORBIT", new OneArgsSuffix<Structure, Lexicon>(a => oh.Build(a)));
            add("O2ORBITERROR", new Suffix<StringValue>(() => new StringValue(oh.Error)));
            add("O2ORBITN", new Suffix<ScalarValue>(() => ScalarValue.Create(oh.N)));
            add("O2ORBITMS", new Suffix<StringValue>(() => new StringValue(oh.Ms())));

            // These three return fixed strings and touch no host.
            add("O2CUT", new Suffix<StringValue>(() => new StringValue("T563")));
            add("O2PDRS", new Suffix<StringValue>(() => new StringValue("T602")));
            add("O2DD", new Suffix<StringValue>(() => new StringValue("T550")));
            // Only h is handed back; mh and oh stay reachable only through the lambdas above.
            return h;
        }
    }
}
