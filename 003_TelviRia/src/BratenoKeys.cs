using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// The keyboard lock a script can ask for. OFF leaves the stock keyboard alone.
    /// STAGE locks staging and turns the launch key into ENT. TYPE also masks the
    /// keyboard and queues digits, signs and the edit keys.
    ///
    /// A request lasts while its holder delegate answers true, or for KEY_WATCHDOG
    /// seconds after the last request:
    ///
    ///   holder alive          -> stamp and hold
    ///   stamp within 2 s      -> the requested mode
    ///   stamp older than 2 s  -> OFF
    ///   want==OFF             -> OFF
    ///
    /// The queue is drained by the caller and is cleared whenever the mode leaves TYPE.
    /// </summary>
    public static class BratenoKeys
    {
        public const double KEY_WATCHDOG = 2.0;
        public const int KEY_QUEUE = 64;

        public const string LOCK_STAGE = "brateno_stage";
        public const string LOCK_TYPE = "brateno_type";

        /// <summary>
        /// These are the ControlTypes bits held in TYPE mode, passed as they stand to
        /// SetControlLock.
        /// </summary>
        public const ulong TYPE_MASK = 319882983748135933UL;

        // the requested mode with its watchdog stamp, and the delegate that keeps it alive
        static string want = "OFF";
        /// <summary>
        /// The far-past stamp makes a fresh state read as long expired.
        /// </summary>
        static double wantT = -1e9;
        static Func<bool> holder;
        public static bool Held { get { return holder != null; } }

        static string mode = "OFF";  // the mask now actually written
        public static string Mode { get { return mode; } }

        static readonly List<string> queue = new List<string>();

        /// <summary>
        /// Input is case-insensitive, and null or blank means OFF. Anything else returns null, so
        /// callers can reject it.
        /// </summary>
        public static string Norm(string m)
        {
            string u = (m == null ? "" : m.Trim().ToUpperInvariant());
            if (u == "" || u == "OFF") return "OFF";
            if (u == "STAGE" || u == "TYPE") return u;
            return null;
        }

        public static void Ask(string m, double now) { Ask(m, now, null); }
        public static void Ask(string m, double now, Func<bool> alive)
        {
            // m is compared exactly with "OFF", "STAGE" and "TYPE" elsewhere, so it should already
            // have passed through Norm.
            want = m;
            wantT = now;
            // Any new request replaces the previous holder, even a live one. An OFF request drops
            // it.
            holder = (m == "OFF" ? null : alive);
        }

        static bool HolderAlive()
        {
            if (holder == null)
                return false;
            bool a;
            // A holder that throws counts as dead. A dead holder is dropped for good, and the
            // request then lives on its stamp alone.
            try { a = holder(); }
            catch (Exception) { a = false; }
            if (!a)
                holder = null;
            return a;
        }

        // What the mask must be this tick; refreshes the stamp when the holder answers.
        public static string Due(double now)
        {
            if (want == "OFF")
                return "OFF";
            if (HolderAlive())
            {
                // Each live answer restamps, so once the holder dies the mode lasts KEY_WATCHDOG
                // seconds from its last live tick.
                wantT = now;
                return want;
            }
            // With a stamp of 10.0, OFF comes after 12.0. It also comes if the clock reads below
            // 9.0.
            if (now - wantT > KEY_WATCHDOG || now < wantT - 1.0)
                return "OFF";  // the request has expired, or the clock went back
            return want;
        }

        public static void Set(string m)
        {
            if (m != "TYPE")
                queue.Clear();  // whatever sat in it belonged to an intent that is gone
            mode = m;
        }

        public static void Push(string k)
        {
            if (k == null)
                return;
            // The queue holds at most KEY_QUEUE keys. At the limit the oldest is dropped.
            if (queue.Count >= KEY_QUEUE)
                queue.RemoveAt(0);
            queue.Add(k);
        }

        public static List<string> Drain()
        {
            // The caller gets a copy, so later Push calls never touch the list it holds.
            List<string> r = new List<string>(queue);
            queue.Clear();
            return r;
        }

        public static void Reset()
        {
            want = "OFF";
            wantT = -1e9;
            mode = "OFF";
            holder = null;
            queue.Clear();
        }

        public static string TypeKey(KeyCode k, bool shift)
        {
            // Keypad digits count with or without shift. Top-row digits and the plain Period and
            // Minus keys count only unshifted.
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9)
                return ((int)k - (int)KeyCode.Keypad0).ToString();
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9)
                return shift ? null : ((int)k - (int)KeyCode.Alpha0).ToString();
            switch (k)
            {
                case KeyCode.KeypadPeriod: return ".";
                case KeyCode.Period: return shift ? null : ".";
                case KeyCode.KeypadMinus: return "-";
                case KeyCode.Minus: return shift ? null : "-";
                case KeyCode.KeypadPlus: return "+";
                case KeyCode.Plus: return "+";
                // Equals counts only with shift, as "+".
                case KeyCode.Equals: return shift ? "+" : null;
                case KeyCode.Backspace: return "BKSP";
                case KeyCode.Return:
                case KeyCode.KeypadEnter: return "ENT";
                case KeyCode.Escape: return "CAN";
                default: return null;
            }
        }

        /// <summary>
        /// Update polls only these keys. A key missing here is never queued, even if TypeKey maps
        /// it.
        /// </summary>
        public static readonly KeyCode[] TYPE_KEYS =
        {
            KeyCode.Alpha0, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
            KeyCode.Keypad0, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
            KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9,
            KeyCode.Period, KeyCode.KeypadPeriod, KeyCode.Minus, KeyCode.KeypadMinus,
            KeyCode.Plus, KeyCode.KeypadPlus, KeyCode.Equals,
            KeyCode.Backspace, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Escape
        };
    }

    /// <summary>
    /// Writes the mask BratenoKeys asks for and queues the keys while it stands.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class BratenoKeyPad : MonoBehaviour
    {
        // Never a lock left over from a previous scene: back to the stock keyboard.
        void Start() { BratenoKeys.Reset(); Drop(); }
        /// <summary>
        /// Leaving the flight scene drops both locks and clears the request.
        /// </summary>
        void OnDestroy() { Drop(); BratenoKeys.Reset(); }

        static void Drop()
        {
            InputLockManager.RemoveControlLock(BratenoKeys.LOCK_STAGE);
            InputLockManager.RemoveControlLock(BratenoKeys.LOCK_TYPE);
        }

        public static void Apply(string m, string why)
        {
            string old = BratenoKeys.Mode;
            // An unchanged mode returns early, so the locks are not rewritten every frame.
            if (m == old)
                return;

            if (m == "OFF")
            {
                Drop();
            }
            else
            {
                // STAGE and TYPE both hold the stage lock; only TYPE holds the keyboard mask.
                InputLockManager.SetControlLock((ControlTypes)128UL, BratenoKeys.LOCK_STAGE);
                // Going from TYPE to STAGE keeps the stage lock and removes only the keyboard
                // mask.
                if (m == "TYPE")
                    InputLockManager.SetControlLock((ControlTypes)BratenoKeys.TYPE_MASK, BratenoKeys.LOCK_TYPE);
                else
                    InputLockManager.RemoveControlLock(BratenoKeys.LOCK_TYPE);
            }

            // Set runs after the locks change, and it clears the queue unless the new mode is
            // TYPE.
            BratenoKeys.Set(m);
            Debug.Log("[BratenoKeys] mode " + old + " -> " + m + " (" + why + ")");
        }

        // true while a kOS terminal or GUI window holds the keyboard
        static bool KosHasKeys()
        {
            return InputLockManager.GetControlLock("kOSTerminal") != ControlTypes.None
                || InputLockManager.GetControlLock("kOSGUIWindow") != ControlTypes.None;
        }

        void Update()
        {
            // Unscaled time keeps the watchdog free of Time.timeScale.
            string due = BratenoKeys.Due(Time.unscaledTime);
            if (due != BratenoKeys.Mode)
                Apply(due, due == "OFF"
                    ? "no KEYLOCK for " + BratenoKeys.KEY_WATCHDOG + " s, or OFF"
                    : "KEYLOCK");

            string m = BratenoKeys.Mode;
            // The mode is still applied above, but no keys are queued while paused or while a kOS
            // window holds the keyboard.
            if (m == "OFF" || FlightDriver.Pause || KosHasKeys())
                return;

            bool launch = GameSettings.LAUNCH_STAGES.GetKeyDown(true);

            if (m == "STAGE")
            {
                if (launch)
                    BratenoKeys.Push("ENT");
                return;
            }

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            foreach (KeyCode k in BratenoKeys.TYPE_KEYS)
            {
                if (!Input.GetKeyDown(k))
                    continue;
                string c = BratenoKeys.TypeKey(k, shift);
                if (c != null)
                    BratenoKeys.Push(c);
            }

            // If the launch key is itself in TYPE_KEYS, it was already read in the loop. Skipping
            // it here keeps one press from queuing twice.
            if (launch && Array.IndexOf(BratenoKeys.TYPE_KEYS, GameSettings.LAUNCH_STAGES.primary.code) < 0)
                BratenoKeys.Push("ENT");
        }
    }
}
