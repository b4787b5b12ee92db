using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using kOS.Safe.Encapsulation;
using kOS.Suffixed.Widget;
using UnityEngine;

namespace TelviRia
{
    // GUISCALE / GUINATIVE / GUISTATE: one scale for the kOS GUI. A Harmony prefix on Box.DoGUI
    // draws every top-level box (a kOS window) under GUI.matrix scaled by the scale; a widget
    // marked native is drawn 1:1 whatever the scale, its own DoGUI patched the same way. The
    // postfix puts the matrix back, so nothing outside the kOS widgets is scaled.
    public static class GuiScale
    {
        static double scale = 1.0;
        static readonly HashSet<object> native = new HashSet<object>(new RefEq());
        static readonly HashSet<MethodBase> patched = new HashSet<MethodBase>();
        static Harmony harmony;
        static string err = "";                 // the last patch failure

        // Sets the scale (1 = as kOS draws). Returns "" or an error text.
        public static string Set(double s)
        {
            if (double.IsNaN(s) || double.IsInfinity(s) || s <= 0) return "error scale " + F(s) + ", want above 0";
            string e = Patch(typeof(Box));
            if (e != "") return e;
            scale = s;
            return "";
        }

        // Keeps a widget (and what it holds) at 1:1. Returns "" or an error text.
        public static string MarkNative(Structure w)
        {
            Widget x = w as Widget;
            if (x == null) return "error not a widget: " + (w == null ? "nothing" : w.GetType().Name);
            string e = Patch(x.GetType());
            if (e != "") return e;
            native.Add(x);
            return "";
        }

        // "scale 1.25, native 2, patched 2", plus the last patch failure if any.
        public static string State()
        {
            return "scale " + F(scale) + ", native " + native.Count + ", patched " + patched.Count
                   + (err != "" ? ", " + err : "");
        }

        // The DoGUI that widgets of this type run, patched once.
        static string Patch(Type t)
        {
            try
            {
                MethodInfo m = t.GetMethod("DoGUI", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (m == null) throw new Exception(t.Name + " has no DoGUI");
                if (patched.Contains(m)) return "";
                if (harmony == null) harmony = new Harmony("brateno.guiscale");
                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(GuiScale).GetMethod("Pre", BindingFlags.NonPublic | BindingFlags.Static)),
                    postfix: new HarmonyMethod(typeof(GuiScale).GetMethod("Post", BindingFlags.NonPublic | BindingFlags.Static)));
                patched.Add(m);
                return "";
            }
            catch (Exception e)
            {
                err = "patch " + t.Name + ": " + e.GetType().Name + ": " + e.Message;
                return "error " + err;
            }
        }

        static void Pre(Widget __instance, out Matrix4x4 __state)
        {
            __state = GUI.matrix;
            if (native.Contains(__instance)) GUI.matrix = Matrix4x4.identity;
            else if (scale != 1.0 && __instance is Box && __instance.GetParent() == null)
                GUI.matrix = Matrix4x4.Scale(new Vector3((float)scale, (float)scale, 1f));
        }

        static void Post(Matrix4x4 __state) { GUI.matrix = __state; }

        static string F(double x) { return x.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
