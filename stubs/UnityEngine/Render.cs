// Stand-in for Unity's cameras, materials, keyboard input and the physics scene: plain
// holders of the values the parts read and write; nothing is rendered or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f;
        public static Camera main;
        public delegate void CameraCallback(Camera cam);
        /// <summary>Called before each camera culls; the host's frame calls it for the main camera.</summary>
        public static CameraCallback onPreCull;
    }

    public class Shader : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Material() { }
        /// <summary>Host side: a material with these float properties.</summary>
        public Material(string name, params KeyValuePair<string, float>[] props) { this.name = name; foreach (var kv in props) floats[kv.Key] = kv.Value; }
        public bool HasProperty(string n) { return floats.ContainsKey(n); }
        public float GetFloat(string n) { float v; return floats.TryGetValue(n, out v) ? v : 0f; }
        public void SetFloat(string n, float v) { floats[n] = v; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45, Period = 46,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Equals = 61,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271,
        RightShift = 303, LeftShift = 304
    }

    public static class Input
    {
        /// <summary>Keys held, and keys pressed this frame; the host sets them.</summary>
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) { return Held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return Down.Contains(k); }
    }

    public static class Physics
    {
        public static void SyncTransforms() { }
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
        public static bool fullScreen;
    }
}
