/*
 * At the main menu, once per run as set by the attribute's true flag, finds the loaded
 * RaymarchedPlumeTrails assembly and uses reflection to set a static Mesh field named cubeMesh on
 * two of its types. A field is filled only when it exists, has type Mesh and is null.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace TelviRia
{
    // Fills the static cubeMesh field of the RaymarchedPlumeTrails trail types with a Unity
    // cube mesh, only where it is still null.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class PlumeTrailsCube : MonoBehaviour
    {
        const string PT_ASM = "RaymarchedPlumeTrails";

        static readonly string[] PT_TYPES =
        {
            PT_ASM + ".CapsuleTrail", PT_ASM + ".FluidBlast",
        };

        static void Log(string s) { Debug.Log("[BratenoPlumeTrailsCube] " + s); }

        void Start()
        {
            // The cube is built lazily, so no mesh is made when no field needs one.
            Mesh cube = null;
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                if (la.assembly == null || la.assembly.GetName().Name != PT_ASM) continue;
                foreach (string n in PT_TYPES)
                {
                    Type t = la.assembly.GetType(n);
                    // Both public and non-public static fields are searched.
                    FieldInfo f = t == null ? null : t.GetField("cubeMesh", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (f == null || f.FieldType != typeof(Mesh))
                    {
                        Log(n + ".cubeMesh not found: left alone");
                        continue;
                    }
                    // A mesh that is already set is left in place.
                    if (f.GetValue(null) != null) { Log(n + ".cubeMesh already set"); continue; }
                    // One cube mesh shared by both types.
                    if (cube == null)
                    {
                        // A temporary primitive supplies the mesh, and the GameObject is destroyed
                        // at once so no cube remains in the scene.
                        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        cube = g.GetComponent<MeshFilter>().sharedMesh;
                        UnityEngine.Object.DestroyImmediate(g);
                    }
                    f.SetValue(null, cube);
                    Log(n + ".cubeMesh filled at the main menu");
                }
            }
        }
    }
}
