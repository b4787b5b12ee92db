// Stand-in for kOS's addon mechanism (kOS.AddOns, kOS.Suffixed.Addon): the [kOSAddon] attribute,
// the AddonManager that keeps one registration per addon name and builds every registered addon
// for each CPU, and the ADDONS structure a script reaches them through.
using System;
using System.Collections.Generic;
using System.Reflection;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace kOS.AddOns
{
    [AttributeUsage(AttributeTargets.Class)]
    public class kOSAddonAttribute : Attribute
    {
        public string Identifier;
        public kOSAddonAttribute(string identifier) { Identifier = identifier; }
    }

    [kOS.Safe.Utilities.KOSNomenclature("Addons")]
    public class AddonManager : Structure
    {
        static readonly Dictionary<string, Type> registered = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        readonly kOS.SharedObjects shared;
        readonly Dictionary<string, kOS.Suffixed.Addon> built = new Dictionary<string, kOS.Suffixed.Addon>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers an addon type under the attribute's name; a name already held keeps its first type.</summary>
        static void RegisterMethod(kOSAddonAttribute attr, Type type)
        {
            lock (registered)
                if (!registered.ContainsKey(attr.Identifier)) registered[attr.Identifier] = type;
        }

        /// <summary>Every class marked [kOSAddon] in the loaded assemblies, as kOS finds them at start.</summary>
        public static void RegisterAll(IEnumerable<Assembly> assemblies)
        {
            foreach (var a in assemblies)
            {
                Type[] ts;
                try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types; }
                foreach (var t in ts)
                {
                    if (t == null) continue;
                    var at = (kOSAddonAttribute)Attribute.GetCustomAttribute(t, typeof(kOSAddonAttribute));
                    if (at != null) RegisterMethod(at, t);
                }
            }
        }

        public static ICollection<string> Names { get { lock (registered) return new List<string>(registered.Keys); } }

        /// <summary>Builds every registered addon for this CPU, once each.</summary>
        public AddonManager(kOS.SharedObjects shared)
        {
            this.shared = shared;
            shared.AddonManager = this;
            List<KeyValuePair<string, Type>> all;
            lock (registered) all = new List<KeyValuePair<string, Type>>(registered);
            foreach (var kv in all)
            {
                try
                {
                    var a = (kOS.Suffixed.Addon)Activator.CreateInstance(kv.Value, shared);
                    built[kv.Key] = a;
                    var addon = a;
                    AddSuffix(kv.Key, new Suffix<Structure>(() => addon));
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[kOS] addon " + kv.Key + " failed to build: " + (e.InnerException ?? e));
                }
            }
        }

        public kOS.Suffixed.Addon Get(string name) { kOS.Suffixed.Addon a; return built.TryGetValue(name, out a) ? a : null; }
        public IEnumerable<string> Built { get { return built.Keys; } }
    }
}

namespace kOS.Suffixed
{
    public abstract class Addon : Structure
    {
        protected kOS.SharedObjects shared;
        protected Addon(kOS.SharedObjects shared)
        {
            this.shared = shared;
            AddSuffix("AVAILABLE", new Suffix<BooleanValue>(() => Available()));
        }
        public abstract BooleanValue Available();
    }
}
