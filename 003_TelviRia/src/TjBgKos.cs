/*
 * Starts a background thread that renders trajectory panels as PNG files plus a sidecar text file,
 * and hands kOS a structure for polling it. TjBgKos builds a job either from relative paths, in
 * which case the family file is read on the thread, or from kOS lists and a lexicon, in which case
 * the family is built up front. TjBgHandle refuses to start without sidecar and template paths.
 * Once started it exposes the job's outcome through suffixes that read its fields only after the
 * volatile Done flag is set. The job resolves every path with Under and skips rendering when the
 * sidecar already matches the current stamp. Otherwise it writes the panels, then the sidecar,
 * then deletes panels from older sets.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Utilities;

namespace TelviRia
{
    // BRATENOTrajBg
    //
    // Renders the trajectory panels of a family on a background thread
    // that reads and writes only under the archive. The panels are
    // written first, then the sidecar that names them, and the panel
    // file names carry the family's written stamp, so a sidecar that
    // already names the current set is left alone.
    public sealed class TjBgJob
    {
        /// <summary>
        /// All four are relative to Root and may carry a "0:" prefix or backslashes; FamRel is read
        /// only when Fam is null.
        /// </summary>
        public string Root, FamRel, SideRel, TplRel;
        public string PngDir = "traj_cs";
        public int DMax = 50;
        public TjFamily Fam;
        /// <summary>
        /// Run sets Done after Ok, Why, Log and Ms, and the handle reads those fields only once
        /// Done is true, so the volatile write makes them visible to the kOS thread.
        /// </summary>
        public volatile bool Done;
        public bool Ok, UpToDate;
        public string Why = "", Log = "";
        /// <summary>
        /// A value of -1 means that stage never ran; DrawMs and PngMs stay -1 when Work returns
        /// before drawing or writing.
        /// </summary>
        public double Ms = -1, DrawMs = -1, PngMs = -1;

        /// <summary>
        /// Returns null for a null or empty path, or for any path still holding ".." or ":" after
        /// the prefix is stripped; callers treat null as a refusal. For example, "0:/traj\side.txt"
        /// becomes "traj/side.txt" and then Root joined with "traj" and "side.txt".
        /// </summary>
        public static string Under(string root, string rel)
        {
            if (rel == null) return null;
            var r = rel.Replace('\\', '/');
            // Only a leading "0:" is removed; any other volume prefix keeps its colon and is
            // rejected below.
            if (r.StartsWith("0:")) r = r.Substring(2);
            r = r.TrimStart('/');
            // No ".." anywhere and no drive letters.
            if (r.Length == 0 || r.Contains("..") || r.Contains(":")) return null;
            return System.IO.Path.Combine(root, r.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        public void Run()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Any exception leaves Ok false and becomes Why; Ms covers the whole job, including
            // the up-to-date check.
            try { Work(); }
            catch (Exception ex) { Ok = false; Why = ex.GetType().Name + ": " + ex.Message; }
            Ms = sw.Elapsed.TotalMilliseconds;
            Done = true;
        }

        private void Work()
        {
            var side = Under(Root, SideRel);
            var tpl = Under(Root, TplRel);
            var pdir = Under(Root, PngDir);
            if (side == null || tpl == null || pdir == null) { Why = "a path is not under the archive"; return; }
            // DMax also selects the "_d100" part of the stamp, so the two sizes never share panel
            // files.
            if (DMax != 50 && DMax != 100) { Why = "dmax must be 50 or 100"; return; }

            var fam = Fam;
            if (fam == null)
            {
                var famPath = Under(Root, FamRel);
                if (famPath == null) { Why = "the family path is not under the archive"; return; }
                if (!System.IO.File.Exists(famPath)) { Why = "no family file " + FamRel; return; }
                fam = TjFamily.Read(famPath);
            }
            // A "written" value of any type other than double counts as missing.
            if (!fam.Hdr.ContainsKey("written") || !(fam.Hdr["written"] is double))
            { Why = "the family has no written stamp"; return; }
            double written = (double)fam.Hdr["written"];
            // Example: written 12.5 gives "w12500_r14", or "w12500_d100_r14" when DMax is 100.
            var stamp = "w" + TjPy.F(written * 1000, 0) + (DMax == 100 ? "_d100" : "") + "_r14";
            // This is the same normalisation as Under, but the result stays relative, because
            // panel names go into the sidecar and Current later resolves them again through Under.
            var pdirRel = PngDir.Replace('\\', '/').TrimEnd('/');
            if (pdirRel.StartsWith("0:")) pdirRel = pdirRel.Substring(2);
            pdirRel = pdirRel.TrimStart('/');

            // The sidecar's "written" line is compared against written formatted to 3 decimals.
            if (Current(side, TjPy.F(written, 3), stamp))
            { Ok = true; UpToDate = true; Why = "uptodate"; return; }

            var tj = TjTemplate.LoadCached(tpl);
            var ds = System.Diagnostics.Stopwatch.StartNew();
            var bg = new TrajBg(tj);
            var res = bg.Run(fam, (k, nm) => pdirRel + "/" + Stamped(nm, stamp), DMax);
            DrawMs = ds.Elapsed.TotalMilliseconds;
            Log = res.Log;
            if (!res.Ok) { Why = res.Why; return; }

            var ps = System.Diagnostics.Stopwatch.StartNew();
            System.IO.Directory.CreateDirectory(pdir);
            // Matching ignores case, so an old file whose name differs from a new panel only by
            // case is kept too.
            var keep = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in res.Panels)
            {
                var nm = System.IO.Path.GetFileName(o.Name);
                keep.Add(nm);
                // The radius 14 matches "_r14" in the stamp; changing one without the other would
                // let Current accept panels drawn with the old radius.
                var view = TjCorners.Round(o.Rgb, tj.W, tj.H, 14);
                WriteAtomic(System.IO.Path.Combine(pdir, nm),
                    TjPng.EncodeRgba(view, tj.W, tj.H));
            }
            // The sidecar picks the panel set, so it is written after
            // every panel in that set has been rendered and renamed.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(side));
            WriteAtomic(side, System.Text.Encoding.ASCII.GetBytes(res.Sidecar));
            PngMs = ps.Elapsed.TotalMilliseconds;
            // Only after the new sidecar is down, so the overlay never
            // points at a file that is already gone.
            try
            {
                // Delete failures are swallowed, because the new sidecar is already in place and
                // the job still counts as done.
                foreach (var f in System.IO.Directory.GetFiles(pdir, "traj*_w*.png"))
                    if (!keep.Contains(System.IO.Path.GetFileName(f)))
                        try { System.IO.File.Delete(f); } catch (Exception) { }
            }
            catch (Exception) { }
            Ok = true;
        }

        // Inserts the stamp at the first underscore of the name, or
        // before the extension when the name has none.
        private static string Stamped(string name, string stamp)
        {
            // Drops the last four characters, which assumes a ".png" name. Example with stamp
            // "w12500_r14": "traj_a.png" becomes "traj_w12500_r14_a.png", and "traj.png" becomes
            // "traj_w12500_r14.png".
            var b = name.Substring(0, name.Length - 4);
            var i = b.IndexOf('_');
            return i < 0 ? b + "_" + stamp + ".png" : b.Substring(0, i) + "_" + stamp + b.Substring(i) + ".png";
        }

        /// <summary>
        /// Matches the two shapes Stamped produces: a name with no underscore, or one whose part
        /// after the first underscore starts with "a". Any other name fails and forces a re-render.
        /// </summary>
        private static bool HasStamp(string name, string stamp)
        { return name.Contains("_" + stamp + ".png") || name.Contains("_" + stamp + "_a"); }

        /// <summary>
        /// True only if the sidecar has the exact "written" line and at least one "P " line. Each
        /// such line must split on single spaces into exactly 12 fields, with field 7 carrying the
        /// current stamp and naming a file that exists under Root. The first line that fails
        /// returns false at once.
        /// </summary>
        private bool Current(string side, string writtenTxt, string stamp)
        {
            if (!System.IO.File.Exists(side)) return false;
            bool wok = false;
            int nref = 0;
            foreach (var ln in System.IO.File.ReadAllLines(side))
            {
                var t = ln.Trim();
                if (t == "written " + writtenTxt) wok = true;
                if (t.StartsWith("P "))
                {
                    var f = t.Split(' ');
                    if (f.Length != 12 || !HasStamp(f[7], stamp)) return false;
                    var p = Under(Root, f[7]);
                    if (p == null || !System.IO.File.Exists(p)) return false;
                    nref++;
                }
            }
            return wok && nref > 0;
        }

        /// <summary>
        /// The data goes fully into the .tmp file first, so a failed write leaves the previous file
        /// untouched. The old file is deleted because File.Move throws when the target exists.
        /// </summary>
        private static void WriteAtomic(string path, byte[] data)
        {
            var tmp = path + ".tmp";
            System.IO.File.WriteAllBytes(tmp, data);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }
    }

    public static class TjBgKos
    {
        /// <summary>
        /// Setup exceptions mark the handle failed instead of reaching the kOS script; Fam stays
        /// null, so Work reads the family file.
        /// </summary>
        public static TjBgHandle Start(string root, StringValue fam, StringValue side, StringValue tpl)
        {
            var h = new TjBgHandle();
            try
            {
                var j = new TjBgJob
                {
                    Root = root,
                    FamRel = fam.ToString(),
                    SideRel = side.ToString(),
                    TplRel = tpl.ToString(),
                };
                h.Start(j);
            }
            catch (Exception ex) { h.Fail(ex.GetType().Name + ": " + ex.Message); }
            return h;
        }

        // The family comes from kOS lists instead of a file. Each member
        // is LIST(bank, vs, ds, ss, rg, bk, ...); every option that is not
        // a job setting goes into the header under its key in lower case
        // (kOS keys ignore case), numbers as doubles and all else as its string.
        public static TjBgHandle StartFam(string root, ListValue members,
                                          Lexicon opts)
        {
            var h = new TjBgHandle();
            try
            {
                var fam = new TjFamily();
                foreach (var kv in opts)
                {
                    var k = kv.Key.ToString().ToLowerInvariant();
                    // These are job settings, read below through Str and NumKey rather than stored
                    // in the header.
                    if (k == "side" || k == "tpl" || k == "dmax" || k == "pngdir") continue;
                    var sv = kv.Value as ScalarValue;
                    if (sv != null) fam.Hdr[k] = sv.GetDoubleValue();
                    else fam.Hdr[k] = kv.Value.ToString();
                }
                var list = new System.Collections.Generic.List<TjMember>();
                foreach (var mobj in members)
                {
                    var m = mobj as ListValue;
                    // Entry 0 is the bank and entries 1 to 5 are the columns; any later entries
                    // are ignored.
                    if (m == null || m.Count < 6)
                        throw new InvalidCastException("a member is not LIST(bank, vs, ds, ss, rg, bk, ...)");
                    var c = new ListValue[5];
                    for (int i = 0; i < 5; i++)
                    {
                        c[i] = m[i + 1] as ListValue;
                        if (c[i] == null)
                            throw new InvalidCastException("a member's column " + (i + 1) + " is not a list");
                    }
                    // The row count comes from the vs column, and the other columns are read at
                    // the same indices; a member with no rows is dropped.
                    int n = c[0].Count;
                    if (n == 0) continue;
                    var t = new TjMember { Bank = Math.Round(Num(m[0]), 2) };
                    // Decimal places per column, for example ds 0.1234567 is stored as 0.12346.
                    var dec = new[] { 2, 5, 3, 1, 2 };   // vs ds ss rg bk
                    for (int i = 0; i < n; i++)
                    {
                        var r = new double[5];
                        for (int k = 0; k < 5; k++)
                            r[k] = Math.Round(Num(c[k][i]), dec[k]);
                        t.Rows.Add(r);
                    }
                    list.Add(t);
                }
                // Members are ordered by bank ascending; List.Sort is not stable, so equal banks
                // may swap.
                list.Sort((a, b) => a.Bank.CompareTo(b.Bank));
                fam.M = list;
                // These two keys overwrite any option of the same name, while the listed keys
                // become 0 only when the options lack them.
                fam.Hdr["version"] = 1.0;
                fam.Hdr["members"] = (double)list.Count;
                foreach (var k in new[] { "tcoast", "geo_t0", "tbuild",
                                          "r0", "v0", "plan_burn_ut", "plan_aim" })
                    if (!fam.Hdr.ContainsKey(k)) fam.Hdr[k] = 0.0;
                if (!fam.Hdr.ContainsKey("aero_ver"))
                    throw new KeyNotFoundException("TJBGFAM: no \"aero_ver\"");
                var j = new TjBgJob {
                    Root = root, Fam = fam,
                    SideRel = Str(opts, "side", null),
                    TplRel = Str(opts, "tpl", null),
                    DMax = (int)Math.Round(NumKey(opts, "dmax", 50)),
                };
                var pd = Str(opts, "pngdir", null);
                if (pd != null) j.PngDir = pd;
                h.Start(j);
            }
            catch (Exception ex) { h.Fail(ex.GetType().Name + ": " + ex.Message); }
            return h;
        }

        private static double Num(Structure s)
        {
            var v = s as ScalarValue;
            if (v == null) throw new InvalidCastException("a family value is not a number");
            return v.GetDoubleValue();
        }

        private static string Str(Lexicon l, string k, string dflt)
        {
            Structure v;
            return l.TryGetValue(new StringValue(k), out v) ? v.ToString() : dflt;
        }

        private static double NumKey(Lexicon l, string k, double dflt)
        {
            Structure v;
            return l.TryGetValue(new StringValue(k), out v) ? Num(v) : dflt;
        }
    }

    [KOSNomenclature("BRATENOTrajBg")]
    public class TjBgHandle : Structure
    {
        private TjBgJob job;
        /// <summary>
        /// Fail sets err before failed, so a reader that sees failed also sees the message.
        /// </summary>
        private volatile bool failed;
        private string err = "";

        public TjBgHandle()
        {
            // DONE is also true after a setup failure, so a script waiting on it stops; OK is then
            // false and WHY holds err.
            AddSuffix("DONE", new Suffix<BooleanValue>(() => failed || (job != null && job.Done)));
            AddSuffix("OK", new Suffix<BooleanValue>(() => !failed && job != null && job.Done && job.Ok));
            AddSuffix("WHY", new Suffix<StringValue>(() => failed ? err : (job == null || !job.Done ? "" : job.Why)));
            AddSuffix("UPTODATE", new Suffix<BooleanValue>(() => !failed && job != null && job.Done && job.UpToDate));
            // Example: "0:\data\side.txt" gives "data/side.txt"; with no job the result is empty.
            AddSuffix("SIDE", new Suffix<StringValue>(() => job == null ? "" : job.SideRel.Replace('\\', '/').Replace("0:/", "").TrimStart('/')));
            AddSuffix("MS", new Suffix<ScalarValue>(() => job != null && job.Done ? job.Ms : -1));
        }

        public void Fail(string why) { err = why; failed = true; }

        /// <summary>
        /// A missing path fails the handle before any thread exists and leaves job null. The thread
        /// is a background thread, so it does not keep the process alive.
        /// </summary>
        public void Start(TjBgJob j)
        {
            if (j.SideRel == null || j.TplRel == null)
            {
                Fail("TJBG: no sidecar or template path");
                return;
            }
            job = j;
            var th = new Thread(j.Run) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            th.Start();
        }

        public override string ToString()
        {
            // A null job means Start refused the job or never ran, so it is reported as failed.
            return "BRATENOTrajBg(" + (job == null ? "failed" : job.Done ? (job.Ok ? "ok" : "failed") : "running") + ")";
        }
    }
}
