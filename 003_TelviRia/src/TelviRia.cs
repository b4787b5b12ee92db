/*
 * Exposes background search results to kOS scripts, runs a per-flight rails gate tick and prefix
 * hook, plays named sounds, and wraps a stepwise job. PadHandle runs its job on a background
 * thread and publishes DONE, ERROR, timings and lazily converted result Lexicons. FtsHandle runs
 * its job to completion on the calling thread and then copies the results into suffix fields.
 * BratenoSnd keeps one AudioSource per sound name under a persistent GameObject. It tracks which
 * names it started and who owns them, and BratenoSndTick polls it about five times a second to
 * reapply volume, stop sounds whose owner is gone and follow game pause or zero time scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using kOS;
using kOS.Safe;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;
using kOS.Safe.Exceptions;
using kOS.Safe.Utilities;
using kOS.Suffixed;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelviRia {
    // ===== PadSearch v2: BRATENOPadSearch =====
    [KOSNomenclature("BRATENOPadSearch")]
    public class PadHandle : Structure {
        /// <summary>
        /// The worker thread sets done and suffix getters read it from another thread, hence
        /// volatile; err is assigned before done is set.
        /// </summary>
        private volatile bool done;
        private PadJob job;
        private string err = "";
        /// <summary>
        /// Each result Lexicon is converted once and then cached here for later suffix reads.
        /// </summary>
        private Lexicon etl, ard, bgl;
        public PadHandle() {
            AddSuffix("DONE",    new Suffix<BooleanValue>(() => done));
            // ERROR stays empty until the job has finished, so a script never sees an error from a
            // run still in progress.
            AddSuffix("ERROR",   new Suffix<StringValue>(() => done ? err : ""));
            AddSuffix("THREADS", new Suffix<ScalarValue>(() => job == null ? 0 : job.threads));
            // The timing suffixes report -1 until the job has finished, which keeps "not finished"
            // apart from a measured time.
            AddSuffix("MS",      new Suffix<ScalarValue>(() => done && job != null ? job.msTotal : -1));
            AddSuffix("MSETL",   new Suffix<ScalarValue>(() => done && job != null ? job.msEtl   : -1));
            AddSuffix("MSARD",   new Suffix<ScalarValue>(() => done && job != null ? job.msArd   : -1));
            AddSuffix("MSBGL",   new Suffix<ScalarValue>(() => done && job != null ? job.msBgl   : -1));
            AddSuffix("ETL",     new Suffix<Lexicon>(() => Res(ref etl, job == null ? null : job.etlRes)));
            AddSuffix("ARD",     new Suffix<Lexicon>(() => Res(ref ard, job == null ? null : job.ardRes)));
            AddSuffix("BGL",     new Suffix<Lexicon>(() => Res(ref bgl, job == null ? null : job.bglRes)));
        }
        /// <summary>
        /// Returns an empty Lexicon while running, after any error, or when the job has no result;
        /// otherwise it converts once via PadKos.To and caches. A failed conversion sets err, so
        /// all three result suffixes then return empty.
        /// </summary>
        private Lexicon Res(ref Lexicon cache, KLex r) {
            if (!done || err != "" || r == null) return new Lexicon();
            if (cache == null) {
                try { cache = (Lexicon)PadKos.To(r); }
                catch (Exception e) { err = "result: " + e.Message; return new Lexicon(); }
            }
            return cache;
        }
        public void Start(PadJob j) {
            job = j;
            // Every path ends with done set: a throw from Run becomes err as the type name plus
            // the message, and otherwise the job's own err is copied.
            var th = new Thread(delegate () {
                try { job.Run(); err = job.err; }
                catch (Exception e) { err = e.GetType().Name + ": " + e.Message; }
                done = true;
            });
            // A background thread does not keep the process alive, and below-normal priority
            // leaves the game threads ahead of the search.
            th.IsBackground = true; th.Priority = System.Threading.ThreadPriority.BelowNormal; th.Start();
        }
        /// <summary>
        /// Marks the handle finished with a message without starting any thread.
        /// </summary>
        public void Fail(string msg) { err = msg; done = true; }
        public override string ToString() { return "BRATENOPadSearch(" + (!done ? "running" : (err == "" ? "done" : err)) + ")"; }
    }
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RailsSettleTick : MonoBehaviour {
        /// <summary>
        /// Resets the gate first and then patches it, on every flight scene start.
        /// </summary>
        void Start() { BratenoAddon.RlGateReset(); BratenoAddon.RlGatePatch(); }   // per-FLIGHT (not per-game-load)
        void FixedUpdate() { BratenoAddon.RlSettleTick(); }
    }

    public static class RlGateHook {
        /// <summary>
        /// Forwards the arguments unchanged and returns whatever RlGatePrefix decides.
        /// </summary>
        public static bool Prefix(int rate_index, bool instant, bool postScreenMessage) {
            return BratenoAddon.RlGatePrefix(rate_index, instant, postScreenMessage);
        }
    }

    // ===== KALSled sound module =====
    // Plays a GameDatabase audio clip, else a 16-bit PCM .wav from GameData/BRATENO_CW/Sounds,
    // on one AudioSource per sound name. Volume cascades the game's master and UI volume.
    public static class BratenoSnd {
        public const string Dir = "BRATENO_CW/Sounds/";
        static Dictionary<string, AudioSource> src = new Dictionary<string, AudioSource>();
        static Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        public static float Level = 0.5f;                       // SET SND_VOL, 0..1
        /// <summary>
        /// Only names in this set are paused, resumed or checked for a dead owner.
        /// </summary>
        static HashSet<string> active = new HashSet<string>();  // names we triggered (Play..Stop)
        static GameObject root;
        /// <summary>
        /// A name whose Play had no owner maps to null and is never stopped by StopOwned or the
        /// dead-owner check.
        /// </summary>
        static Dictionary<string, BratenoSndOwner> owner = new Dictionary<string, BratenoSndOwner>();
        /// <summary>
        /// hooked makes event registration happen once; evPaused holds the game pause event;
        /// curPaused is the pause state last applied to sources.
        /// </summary>
        static bool hooked, evPaused, curPaused;
        /// <summary>
        /// -1 cannot match any clamped volume, so the next Refresh always applies.
        /// </summary>
        static float lastVol = -1f;
        public static void SetLevel(float v) { Level = Mathf.Clamp01(v); Refresh(); }
        /// <summary>
        /// Example: Level 0.5, master 0.8 and UI 0.5 give 0.5 × 0.8 × 0.5 = 0.2.
        /// </summary>
        static float Vol() {                                     // KALSled Level cascades GLOBAL Master * UI volume
            float m = 1f, u = 1f;
            try {
                m = Mathf.Clamp01(GameSettings.MASTER_VOLUME);
                u = Mathf.Clamp01(GameSettings.UI_VOLUME);
            }
            catch (Exception) {                                  // if the KSP setting is unreachable, fall back so playback still works (KALSled-only)
                m = 1f; u = 1f;
            }
            return Mathf.Clamp01(Level) * m * u;
        }
        public static void Refresh() {
            // Changes under 0.0001 are skipped, so a 5 Hz poll touches sources only when a setting
            // actually moved.
            float v = Vol(); if (Mathf.Abs(v - lastVol) < 0.0001f) return; lastVol = v;
            foreach (KeyValuePair<string, AudioSource> kv in src) {
                try { if (kv.Value != null) kv.Value.volume = v; } catch (Exception) { }
            }
        }
        public static void StopAll() { // vessel change, scene change
            foreach (KeyValuePair<string, AudioSource> kv in src) {
                try { if (kv.Value != null) { kv.Value.UnPause(); kv.Value.Stop(); } } catch (Exception) { }
            }
            // curPaused is recomputed so the next Play still matches the current freeze.
            active.Clear(); owner.Clear(); curPaused = evPaused || Time.timeScale <= 0;
        }
        public static void StopOwned(BratenoSndOwner own) { // only the sounds started by this owner
            if (own == null) return;
            // Iterates a copy because Stop removes names from active.
            foreach (string nm in new List<string>(active)) {
                BratenoSndOwner o; if (owner.TryGetValue(nm, out o) && ReferenceEquals(o, own)) Stop(nm);
            }
        }
        static void SetPaused(bool p) {
            if (p == curPaused) return; curPaused = p;
            foreach (KeyValuePair<string, AudioSource> kv in src) {
                try { if (kv.Value != null && active.Contains(kv.Key)) { if (p) kv.Value.Pause(); else kv.Value.UnPause(); } } catch (Exception) { }
            }
        }
        static void OnScene(GameScenes g) { StopAll(); }
        static void OnVessel(Vessel v) { StopAll(); }
        static void OnPause() { evPaused = true; SetPaused(true); }
        /// <summary>
        /// Resuming from the pause menu keeps sounds paused while time scale is still zero.
        /// </summary>
        static void OnUnpause() { evPaused = false; SetPaused(Time.timeScale <= 0); }
        public static void Poll() { // ~5 Hz from BratenoSndTick: live volume + dead-owner GC
            Refresh();
            if (owner.Count > 0) {
                // A copy again, because Stop edits active; owners whose Gone() is true have their
                // sounds stopped.
                foreach (string nm in new List<string>(active)) {
                    BratenoSndOwner o; if (owner.TryGetValue(nm, out o) && o != null && o.Gone()) Stop(nm);
                }
            }
            SetPaused(evPaused || Time.timeScale <= 0);
        }
        static void Hook() {
            if (hooked) return; hooked = true;
            try { GameEvents.onGameSceneLoadRequested.Add(OnScene); } catch (Exception) { }
            try { GameEvents.onVesselChange.Add(OnVessel); } catch (Exception) { }
            try { GameEvents.onGamePause.Add(OnPause); } catch (Exception) { }
            try { GameEvents.onGameUnpause.Add(OnUnpause); } catch (Exception) { }
        }
        public static AudioClip Clip(string name) {                 // GameDatabase clip, else a custom .wav
            // A cached clip that Unity has destroyed compares equal to null and is loaded again.
            AudioClip c; if (clips.TryGetValue(name, out c) && c != null) return c; c = null;
            try { if (GameDatabase.Instance != null) c = GameDatabase.Instance.GetAudioClip(Dir + name); }
            catch (Exception) { c = null; }
            if (c == null) c = ReadWav(name);                        // not in the bank -> decode GameData/BRATENO_CW/Sounds/<name>.wav
            if (c != null) clips[name] = c;
            return c;
        }
        static AudioClip ReadWav(string name) {                      // minimal 16-bit PCM WAV reader (mono/stereo)
            try {
                string p = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/" + Dir + name + ".wav");
                if (!System.IO.File.Exists(p)) return null;
                byte[] b = System.IO.File.ReadAllBytes(p);
                // A file under 44 bytes or not starting with RIFF is rejected before any chunk is
                // read.
                if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') return null;
                // These defaults apply if no fmt chunk appears before the data chunk.
                int pos = 12, ch = 1, rate = 44100, bits = 16, dataOff = -1, dataLen = 0;
                while (pos + 8 <= b.Length) {                        // walk the RIFF chunks
                    string id = "" + (char)b[pos] + (char)b[pos + 1] + (char)b[pos + 2] + (char)b[pos + 3];
                    int sz = BitConverter.ToInt32(b, pos + 4);
                    // fmt body fields: channels at body offset 2, sample rate at 4, bits per
                    // sample at 14.
                    if (id == "fmt ") { ch = BitConverter.ToInt16(b, pos + 10); rate = BitConverter.ToInt32(b, pos + 12); bits = BitConverter.ToInt16(b, pos + 22); }
                    else if (id == "data") { dataOff = pos + 8; dataLen = Math.Min(sz, b.Length - dataOff); break; }
                    // RIFF chunks are padded to even length: a chunk of size 7 advances 8 + 7 + 1
                    // = 16 bytes.
                    pos += 8 + sz + (sz & 1);
                }
                if (dataOff < 0 || bits != 16 || ch < 1 || ch > 2) return null;
                int samples = dataLen / 2; float[] f = new float[samples];
                // Divides by 32768 to map to -1..1: -32768 becomes -1.0 and 32767 becomes about
                // 0.99997.
                for (int i = 0; i < samples; i++) f[i] = BitConverter.ToInt16(b, dataOff + 2 * i) / 32768f;
                // The length is per channel while the data stays interleaved; for example 88200
                // bytes of stereo give 44100 samples and 22050 frames.
                AudioClip c = AudioClip.Create(name, samples / ch, ch, rate, false);
                c.SetData(f, 0);
                return c;
            }
            catch (Exception) { return null; }
        }
        static AudioSource Source(string name) {                    // one AudioSource per sound, reused across FIREs
            // Created on first use; if the GameObject has been destroyed, the dictionaries are
            // cleared and rebuilt.
            if (root == null) {
                root = new GameObject("BratenoSnd");
                UnityEngine.Object.DontDestroyOnLoad(root);
                src.Clear(); active.Clear(); owner.Clear();          // any old sources died with their GameObject
                root.AddComponent<BratenoSndTick>();
                Hook();
            }
            AudioSource s; if (!src.TryGetValue(name, out s) || s == null) {
                s = root.AddComponent<AudioSource>();
                // 2D playback that ignores the listener volume, so only Vol() controls loudness.
                s.playOnAwake = false; s.spatialBlend = 0f; s.ignoreListenerVolume = true;
                src[name] = s;
            }
            return s;
        }
        public static bool Play(string name, bool loop, BratenoSndOwner own = null) {
            try {
                if (string.IsNullOrEmpty(name)) return false;
                AudioClip clip = Clip(name); if (clip == null) return false;
                AudioSource s = Source(name);
                s.UnPause(); s.Stop();       // fresh one-shot/loop from the top even if this name was playing
                // Resetting lastVol makes the Poll below reapply the volume to every source.
                lastVol = -1f; s.clip = clip; s.loop = loop; s.volume = Vol(); s.Play();
                active.Add(name); owner[name] = own;
                if (own != null) own.Stamp();
                Poll();                       // land the volume cascade now
                // A sound started while the clock is frozen is paused at once and resumes with the
                // others.
                if (curPaused) s.Pause();     // FIRE while the clock is frozen: sound follows the freeze
                return true;
            }
            catch (Exception) { return false; }
        }
        public static bool Stop(string name) {
            try {
                AudioSource s; if (name == null || !src.TryGetValue(name, out s) || s == null) return false;
                // A paused source reports isPlaying false, so a name that is active while paused
                // also counts as playing for the return value.
                bool was = s.isPlaying || (curPaused && active.Contains(name));
                s.UnPause(); s.Stop();        // a PAUSED source reports isPlaying=false; clear the freeze flag too
                active.Remove(name); owner.Remove(name);
                return was;
            }
            catch (Exception) { return false; }
        }
    }
    public class BratenoSndTick : MonoBehaviour {              // repositions nothing; just polls ~5 Hz for volume/freeze
        float next;                                          // volume changes + dead-owner GC
        void Update() {
            // Uses unscaled time so polling keeps running at time scale zero, which the freeze
            // handling in Poll needs.
            if (Time.unscaledTime < next) return; next = Time.unscaledTime + 0.2f;
            BratenoSnd.Poll();
        }
    }

    // ===== FTS v2: BRATENOFtsJob =====
    [KOSNomenclature("BRATENOFtsJob")]
    public class FtsHandle : Structure {
        /// <summary>
        /// Read by DONE, possibly from another thread than the one running Run.
        /// </summary>
        volatile bool done;
        double margin;
        string why = "", err = "";
        double t, et, om;
        Vec3 r, v;
        int n;
        public FtsHandle() {
            AddSuffix("DONE",   new Suffix<BooleanValue>(() => done));
            AddSuffix("MARGIN", new Suffix<ScalarValue>(() => margin));
            AddSuffix("WHY",    new Suffix<StringValue>(() => why));
            AddSuffix("ERROR",  new Suffix<StringValue>(() => err));
            AddSuffix("UNITS",  new Suffix<ScalarValue>(() => n));
            AddSuffix("T",      new Suffix<ScalarValue>(() => t));
            AddSuffix("ET",     new Suffix<ScalarValue>(() => et));
            AddSuffix("OM",     new Suffix<ScalarValue>(() => om));
            AddSuffix("R",      new Suffix<Vector>(() => new Vector(r.X, r.Y, r.Z)));
            AddSuffix("V",      new Suffix<Vector>(() => new Vector(v.X, v.Y, v.Z)));
        }
        /// <summary>
        /// Calls Unit until it returns true, on the caller's thread, then copies the margin,
        /// reason, count and state out of the job.
        /// </summary>
        public void Run(FtsJob j) {
            try {
                while (!j.Unit()) { }
                margin = j.Margin(); why = j.why; n = j.n; t = j.t; et = j.et; om = j.om;
                r = j.r; v = j.v;
            } catch (Exception e) { err = e.Message; why = "error"; }  // never pass a throw
            done = true;
        }
        /// <summary>
        /// Marks the handle finished as an error with margin -1, without running any job.
        /// </summary>
        public void Fail(string msg) { err = msg; why = "error"; margin = -1; done = true; }
        public override string ToString() { return "BRATENOFtsJob(" + (done ? why + ", " + margin : "running") + ")"; }
    }
}
