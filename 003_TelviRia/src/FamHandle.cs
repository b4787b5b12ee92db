/*
 * Exposes a FamJob to kOS scripts as a structure whose suffixes report its status, error, prefix,
 * member count, starting vectors, coast time and wall time, and look up per-index MEMBER, TRACE
 * and END data through FamKos. A local error string, set by Fail, overrides the job's own state:
 * once it is set, DONE is true, OK is false and ERROR returns it. Every suffix tolerates a null
 * Job by returning zero, -1, an empty container or "no job".
 */
using UnityEngine;
using kOS.Safe.Utilities;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Suffixed;
using System;


namespace TelviRia
{
    // kOS handle for a family job.
    [KOSNomenclature("BRATENOFamJob")]
    public class FamHandle : Structure
    {
        public FamJob Job;
        public Structure[] Banks;
        /// <summary>
        /// An empty string means no local failure, and any other value marks the handle failed.
        /// </summary>
        string err = "";

        public FamHandle()
        {
            // DONE becomes true after Fail even if the job itself never finishes, so a script
            // polling DONE still stops.
            AddSuffix("DONE", new Suffix<BooleanValue>(() =>
                (BooleanValue)(err != "" || (Job != null && Job.Done))));
            // Before Job is assigned, OK and DONE are both false, so a script can tell "not
            // started" from "finished".
            AddSuffix("OK", new Suffix<BooleanValue>(() =>
                (BooleanValue)(err == "" && Job != null && Job.Error == "")));
            AddSuffix("ERROR", new Suffix<StringValue>(() =>
                (StringValue)(err != "" ? err : (Job == null ? "no job" : Job.Error))));
            AddSuffix("PREFIX", new Suffix<ScalarValue>(() => (ScalarValue)(Job == null ? 0 : Job.Prefix)));
            AddSuffix("N", new Suffix<ScalarValue>(() => (ScalarValue)(Job == null || Job.M == null ? 0 : Job.M.Length)));
            AddSuffix("R0", new Suffix<Vector>(() => Job == null ? new Vector(0, 0, 0) : FamKos.V(Job.R0)));
            AddSuffix("V0", new Suffix<Vector>(() => Job == null ? new Vector(0, 0, 0) : FamKos.V(Job.V0)));
            AddSuffix("TCOAST", new Suffix<ScalarValue>(() => (ScalarValue)(double)(Job == null ? 0 : Job.TCOAST)));
            // -1 signals no job, which keeps it distinct from a real zero wall time.
            AddSuffix("MS", new Suffix<ScalarValue>(() => (ScalarValue)(double)(Job == null ? -1 : Job.WallMs)));
            AddSuffix("MEMBER", new OneArgsSuffix<ListValue, ScalarValue>(k =>
            {
                // Any exception from the lookup is returned to the script as an empty list instead
                // of being raised.
                try { return FamKos.Member(this, (int)k.GetIntValue()); }
                catch (Exception) { return new ListValue(); }
            }));
            AddSuffix("TRACE", new OneArgsSuffix<ListValue, ScalarValue>(k =>
            {
                try { return FamKos.Trace(this, (int)k.GetIntValue()); }
                catch (Exception) { return new ListValue(); }
            }));
            AddSuffix("END", new OneArgsSuffix<Lexicon, ScalarValue>(k =>
            {
                try { return FamKos.End(this, (int)k.GetIntValue()); }
                catch (Exception) { return new Lexicon(); }
            }));
        }

        /// <summary>
        /// An empty message is replaced by "error", because an empty err means not failed and
        /// Fail("") would otherwise leave the handle running.
        /// </summary>
        public void Fail(string msg) { err = msg == "" ? "error" : msg; }

        public override string ToString()
        {
            if (err != "") return "BRATENOFamJob(error " + err + ")";
            return (Job != null && Job.Done) ? "BRATENOFamJob(done)" : "BRATENOFamJob(running)";
        }
    }
}
