/*
 * Reads a plain-text family file into header values and an ordered list of members, then checks
 * the result. Parse walks whitespace-split lines: an "M" line opens a member whose bank is its
 * third token, lines of five or more tokens after that become rows of the open member, and other
 * lines of two or more tokens become header entries. Validate then inspects the parsed header and
 * members.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelviRia {
// Validation errors are returned as strings.
public sealed class TjMember {
    public double Bank;
    /// <summary>
    /// Each row holds exactly the first five numbers of its line; any extra tokens are dropped.
    /// </summary>
    public List<double[]> Rows = new List<double[]>();
}

public sealed class TjFamily {
    public Dictionary<string, object> Hdr = new Dictionary<string, object>();
    public List<TjMember> M = new List<TjMember>();

    public static TjFamily Read(string path) { return Parse(File.ReadAllText(path)); }

    public static TjFamily Parse(string text) {
        var r = new TjFamily();
        TjMember cur = null;
        foreach (string ln in text.Split('\n')) {
            string t = ln.Trim();
            if (t.Length == 0) continue;
            string[] bits = t.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (bits[0] == "M") {
                if (cur != null) r.M.Add(cur);
                cur = new TjMember();
                cur.Bank = TjPy.Float(bits[2]);
            } else if (cur != null && bits.Length >= 5) {
                // Once a member is open, a line with five or more tokens counts as a row even if
                // its first token names a header key.
                var row = new double[5];
                for (int k = 0; k < 5; k++) row[k] = TjPy.Float(bits[k]);
                cur.Rows.Add(row);
            } else if (bits.Length >= 2) {
                if (bits[0] == "vessel") r.Hdr["vessel"] = String.Join(" ", bits, 1, bits.Length - 1);
                else if (bits.Length == 2) r.Hdr[bits[0]] = TjPy.Float(bits[1]);
                else {
                    var vec = new double[bits.Length - 1];
                    for (int k = 1; k < bits.Length; k++) vec[k - 1] = TjPy.Float(bits[k]);
                    r.Hdr[bits[0]] = vec;
                }
            }
        }
        // The final member has no following "M" line to store it, so it is added here.
        if (cur != null) r.M.Add(cur);
        return r;
    }

    public bool Has(string k) { return Hdr.ContainsKey(k); }
    public double Num(string k) { return (double)Hdr[k]; }

    // First failing check wins; "" means valid.
    public string Validate(double version) {
        object v;
        if (!Hdr.TryGetValue("version", out v) || !(v is double) || (double)v != version)
            return "unknown version";
        foreach (string key in new string[] { "tcoast", "geo_t0", "tbuild", "r0", "v0",
                "plan_burn_ut", "plan_aim", "members", "aero_ver" }) {
            if (!Hdr.ContainsKey(key)) return "missing key " + key;
        }
        if (M.Count < 2) return "only " + M.Count + " member(s)";
        if (!(Hdr["members"] is double)) return "header members is not a number";
        // The header count is cast to int, dropping any fraction, before the comparison.
        if (M.Count != (int)Num("members"))
            return "header says " + (int)Num("members") + " members, found " + M.Count;
        for (int i = 1; i < M.Count; i++) {
            // Equal banks pass; only a strict decrease fails.
            if (M[i].Bank < M[i - 1].Bank) return "members not in bank order";
        }
        foreach (TjMember m in M) {
            if (m.Rows.Count == 0) return "a member has no rows";
        }
        return "";
    }
}
} // namespace
