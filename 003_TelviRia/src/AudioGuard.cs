using System;
using System.Reflection;
using HarmonyLib;

namespace TelviRia
{
    // The audio source start counter of the RCS report (T1248): a prefix on the game's pooled
    // audio source start, one count per sound that plays, whoever's it is. Installed once, from
    // the first RCS hold or stuck-on picture, whichever comes first.
    public static class AudioGuard
    {
        static bool tried;

        public static void Install()
        {
            if (tried) return; tried = true;
            try {
                // One source start per sound that plays, whoever's it is.
                Type pf = typeof(Part).Assembly.GetType("AudioMultiPooledFX", false);
                Type pm = pf == null ? null : pf.GetNestedType("PooledAudioSource", BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo sp = pm == null ? null : pm.GetMethod("BorrowAndPlay", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (sp != null) new Harmony("brateno.rcslit").Patch(sp, prefix: new HarmonyMethod(typeof(RcsJets).GetMethod("CountStart", BindingFlags.NonPublic | BindingFlags.Static)));
            } catch (Exception e) { UnityEngine.Debug.Log("[TelviRia] T1248 audio start counter not installed: " + e.GetType().Name + ": " + e.Message); }
        }
    }
}
