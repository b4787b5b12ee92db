using System;
using System.Reflection;
using UnityEngine;

namespace TelviRia
{
    // Principia, reached by reflection: its adapter behaviour (type Principia.Adapter in the
    // loaded assembly "Principia"), the plugin handle it holds, and its fields by name. Err says
    // why the last Find or Plugin came up empty.
    public static class Pr
    {
        public static string Err = "";
        static Type adapterType;

        public static bool Find()
        {
            if (Adapter() != null) { Err = ""; return true; }
            Err = adapterType == null ? "Principia is not loaded" : "Principia's adapter is not running";
            return false;
        }

        // The live adapter, or null.
        public static object Adapter()
        {
            if (adapterType == null)
                foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
                    if (la.name == "Principia") { adapterType = la.assembly.GetType("Principia.Adapter", false); break; }
            if (adapterType == null) return null;
            UnityEngine.Object o = UnityEngine.Object.FindObjectOfType(adapterType);
            return o ? o : null;
        }

        // The running plugin's handle, or zero.
        public static IntPtr Plugin()
        {
            if (!Find()) return IntPtr.Zero;
            IntPtr p = (IntPtr)Get(Adapter(), "plugin_");
            if (p == IntPtr.Zero) Err = "Principia's plugin is not running";
            return p;
        }

        // A field or property of that name, public or not. Throws when there is none.
        public static object Get(object o, string name)
        {
            if (o == null) throw new ArgumentNullException(name);
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, all);
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, all);
                if (p != null) return p.GetValue(o, null);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }
    }
}
