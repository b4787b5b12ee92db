// The host's part of the game, kOS and Unity, and no more: it loads the parts' assemblies into
// the game stand-in, reads the config files that ship with them, runs the [KSPAddon] classes of
// each scene, puts one vessel in flight from a craft file (and further vessels beside it), boots one
// kOS processor on it and steps physics and rendered frames. Tests boot this same class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using kOS.Safe.Execution;
using UnityEngine;

namespace Example
{
    public class Host
    {
        /// <summary>The parts and the mod stand-ins, loaded where their assembly is present.</summary>
        public static readonly string[] Assemblies = {
            "kOS", "FerramAerospaceResearch", "RealChute", "KSPAdvancedFlyByWire", "RaymarchedPlumeTrails", "Principia",
            "SockRealAero", "HoloHud", "TelviRia"
        };
        public const int MenuFrames = 70;   // main-menu frames before flight, enough for addons that work over 60

        public readonly string Root;        // the game's root folder: GameData, saves, logs
        public readonly string Archive;     // kOS's "0:" volume
        public Vessel Vessel;
        public CPU Cpu;
        public kOS.SharedObjects Shared;
        public readonly List<string> Log = new List<string>();
        public TextWriter LogEcho;          // where log lines are echoed as they come, if anywhere

        ConfigNode craft;                   // the craft as loaded, for the save
        uint partIds;                       // the flight ids given so far, over every vessel
        readonly HashSet<Type> onceRun = new HashSet<Type>();   // once=true addons: once per boot, a game session

        public Host(string root)
        {
            Root = Path.GetFullPath(root);
            Archive = Path.Combine(Root, "Ships", "Script");
            Directory.CreateDirectory(Archive);
            // the example's scripts and their data on the archive, where a player's scripts live, and the templates
            // the parts ship (GameData/**/*.bin), which a script names there; a file already there stays
            string gameData = Path.Combine(AppContext.BaseDirectory, "GameData");
            var bins = Directory.Exists(gameData) ? Directory.GetFiles(gameData, "*.bin", SearchOption.AllDirectories) : new string[0];
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.ks").Concat(bins))
            {
                string to = Path.Combine(Archive, Path.GetFileName(f));
                if (!File.Exists(to)) File.Copy(f, to);
            }
            KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
            kOS.Safe.Utilities.SafeHouse.ArchiveFolder = Archive;
            UnityEngine.Debug.Sink = (t, s) =>
            {
                string line = (t == LogType.Log ? "" : "[" + t.ToString().ToUpperInvariant() + "] ") + s;
                lock (Log) Log.Add(line);
                File.AppendAllText(Path.Combine(Root, "KSP.log"), line + "\n");
                if (LogEcho != null) LogEcho.WriteLine("[LOG] " + line);
            };
        }

        /// <summary>Runs the game up to a loaded flight with a booted processor.</summary>
        public Host Boot(string craftPath)
        {
            Loop.Clear(true);   // a new session: nothing kept from another
            LoadAssemblies();
            ReadConfigs();
            Scene(GameScenes.LOADING, KSPAddon.Startup.Instantly, 1);
            Scene(GameScenes.MAINMENU, KSPAddon.Startup.MainMenu, MenuFrames);
            Flight(craftPath);
            return this;
        }

        void LoadAssemblies()
        {
            AssemblyLoader.loadedAssemblies.Clear();
            foreach (var n in Assemblies)
            {
                Assembly a;
                try { a = Assembly.Load(n); } catch (FileNotFoundException) { continue; }
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(a));
            }
        }

        static IEnumerable<Type> Types()
        {
            foreach (var la in AssemblyLoader.loadedAssemblies)
            {
                Type[] ts;
                try { ts = la.assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in ts) yield return t;
            }
        }

        /// <summary>Every .cfg under GameData goes into the database; each PART node becomes a prefab.</summary>
        void ReadConfigs()
        {
            GameDatabase.Instance = new GameDatabase();
            PartLoader.LoadedPartsList.Clear();
            string gd = Path.Combine(AppContext.BaseDirectory, "GameData");
            if (Directory.Exists(gd))
                foreach (var f in Directory.GetFiles(gd, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    GameDatabase.Instance.AddFile(f);
            foreach (var pc in GameDatabase.Instance.GetConfigNodes("PART"))
            {
                var ap = new AvailablePart { name = pc.GetValue("name") ?? "", title = pc.GetValue("title") ?? "", partConfig = pc };
                ap.partPrefab = MakePart(ap, null);
                ap.partPrefab.gameObject.SetActive(false);
                foreach (PartModule m in ap.partPrefab.Modules)
                    ap.moduleInfos.Add(new AvailablePart.ModuleInfo { moduleName = m.GetModuleDisplayName(), info = m.GetInfo() });
                PartLoader.LoadedPartsList.Add(ap);
            }
        }

        /// <summary>A part with the modules of its config, overridden by the craft's MODULE nodes.</summary>
        Part MakePart(AvailablePart ap, ConfigNode craftPart)
        {
            var go = new GameObject(ap.name);
            var p = go.AddComponent<Part>();
            p.name = ap.name;
            p.partInfo = ap;
            p.rb = go.AddComponent<Rigidbody>();
            double m;
            if (double.TryParse(ap.partConfig.GetValue("mass") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out m)) p.mass = m;
            p.rb.mass = (float)p.mass;
            foreach (var rn in ap.partConfig.GetNodes("RESOURCE"))
            {
                var r = new PartResource { part = p, resourceName = rn.GetValue("name") ?? "", info = new PartResourceDefinition { name = rn.GetValue("name") ?? "", density = 0.004f } };
                double.TryParse(rn.GetValue("amount") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out r.amount);
                double.TryParse(rn.GetValue("maxAmount") ?? "", NumberStyles.Float, CultureInfo.InvariantCulture, out r.maxAmount);
                p.Resources.Add(r);
            }
            var mods = ap.partConfig.GetNodes("MODULE");
            for (int i = 0; i < mods.Length; i++)
            {
                string n = mods[i].GetValue("name");
                // a module of a loaded part or mod, else one of the game's own
                var t = AssemblyLoader.FindByName(n) ?? typeof(Part).Assembly.GetTypes().FirstOrDefault(x => x.Name == n);
                if (t == null || !typeof(PartModule).IsAssignableFrom(t)) { UnityEngine.Debug.Log("[Host] " + ap.name + ": no module " + n + " loaded"); continue; }
                var pm = (PartModule)go.AddComponent(t);
                pm.part = p;
                pm.moduleName = n;
                p.Modules.Add(pm);
                pm.OnAwake();
                pm.Load(mods[i]);
                if (craftPart != null)
                    foreach (var cm in craftPart.GetNodes("MODULE"))
                        if (cm.GetValue("name") == n) pm.Load(cm);
            }
            return p;
        }

        /// <summary>A scene: its KSPAddons built (once=true only the first time), then frames run.</summary>
        public void Scene(GameScenes scene, KSPAddon.Startup startup, int frames)
        {
            HighLogic.LoadedScene = scene;
            Loop.Clear();
            Addons(startup);
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>The scene's KSPAddons, each on a new GameObject.</summary>
        void Addons(KSPAddon.Startup startup)
        {
            foreach (var t in Types())
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t.IsAbstract) continue;
                var at = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon));
                if (at == null || at.startup != startup) continue;
                if (at.once && onceRun.Contains(t)) continue;
                onceRun.Add(t);
                new GameObject(t.Name).AddComponent(t);
            }
        }

        void Flight(string craftPath)
        {
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            Loop.Clear();
            var craftNode = craft = ConfigNode.Load(craftPath);
            Vessel = MakeVessel(craftNode);
            World.Build(Vessel);
            FlightGlobals.Vessels.Clear();
            FlightGlobals.Vessels.Add(Vessel);
            FlightGlobals.ActiveVessel = Vessel;
            FlightGlobals.ready = true;
            // the flight camera, whose main camera the game renders (and culls) each frame
            var cam = new GameObject("FlightCamera");
            Camera.main = cam.AddComponent<Camera>();
            cam.AddComponent<FlightCamera>().mainCamera = Camera.main;
            new GameObject("Krakensbane").AddComponent<Krakensbane>();   // the floating origin's keeper, asked each physics frame
            // each vessel module, with its saved node from the craft's VESSELMODULES, if any
            var saved = craftNode.GetNode("VESSELMODULES");
            foreach (var t in Types())
                if (typeof(VesselModule).IsAssignableFrom(t) && !t.IsAbstract)
                {
                    var vm = (VesselModule)Vessel.gameObject.AddComponent(t);
                    vm.vessel = Vessel;
                    var n = saved != null ? saved.GetNode(t.Name) : null;
                    if (n != null) vm.Load(n);
                }
            StartParts(Vessel);
            Addons(KSPAddon.Startup.Flight);   // the flight scene's addons, beside its vessel (not a new scene)
            World.FlightPlans(Vessel, craftNode);
            BootProcessor();
            Frame();   // the addons' Start, before the script's first line
        }

        /// <summary>A further vessel from a craft file, loaded beside the active one (World.Place), packed or
        /// not as its STATE says; its part modules start, the active vessel stays active.</summary>
        public Vessel AddVessel(string craftPath)
        {
            var v = MakeVessel(ConfigNode.Load(craftPath));
            v.isActiveVessel = false;
            World.Place(v, Vessel);
            FlightGlobals.Vessels.Add(v);
            StartParts(v);
            return v;
        }

        /// <summary>The vessel's part modules started as the game starts them: OnStartBeforePartAttachJoint, then OnStart.</summary>
        static void StartParts(Vessel v)
        {
            var state = v.situation == Vessel.Situations.PRELAUNCH ? PartModule.StartState.PreLaunch : PartModule.StartState.Flying;
            foreach (var p in v.parts)
                foreach (PartModule pm in p.Modules) pm.OnStartBeforePartAttachJoint(state);
            foreach (var p in v.parts)
                foreach (PartModule pm in p.Modules) pm.OnStart(state);
        }

        /// <summary>The game's save at the end of a run: the craft as loaded, its VESSELMODULES node
        /// written anew by each vessel module's Save, into the root folder (a craft --craft loads).</summary>
        public string Save()
        {
            var vm = new ConfigNode("VESSELMODULES");
            foreach (var m in Vessel.GetComponents<VesselModule>())
            {
                var n = new ConfigNode(m.GetType().Name);
                m.Save(n);
                if (n.CountValues + n.CountNodes > 0) vm.AddNode(n);
            }
            var sb = new System.Text.StringBuilder();
            foreach (var v in craft.values) sb.Append(v.name).Append(" = ").Append(v.value).Append('\n');
            foreach (var n in craft.nodes) if (n.name != "VESSELMODULES") sb.Append(n);
            sb.Append(vm);
            string path = Path.Combine(Root, "saved.craft");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        /// <summary>The craft's PART nodes in order (the first is the root), and its STATE values onto the vessel.</summary>
        Vessel MakeVessel(ConfigNode craft)
        {
            var go = new GameObject("vessel");
            var v = go.AddComponent<Vessel>();
            v.vesselName = craft.GetValue("ship") ?? "craft";
            foreach (var pn in craft.GetNodes("PART"))
            {
                string pname = (pn.GetValue("part") ?? "").Split('_')[0];
                var ap = PartLoader.getPartInfoByName(pname);
                if (ap == null) { UnityEngine.Debug.LogError("[Host] the craft names an unknown part: " + pname); continue; }
                var p = MakePart(ap, pn);
                p.vessel = v;
                p.flightID = ++partIds;
                // the id the part keeps for the game's life, as the craft gives it (a part split off keeps it)
                uint pid;
                p.persistentId = uint.TryParse(pn.GetValue("persistentId") ?? "", out pid) ? pid : p.flightID;
                var pos = pn.GetValue("pos");
                if (pos != null) p.transform.position = Vec(pos);
                var rot = pn.GetValue("rot");
                if (rot != null)
                {
                    var q = rot.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    p.transform.rotation = new Quaternion(q[0], q[1], q[2], q[3]);
                }
                p.transform.parent = go.transform;
                if (v.rootPart == null) v.rootPart = p;
                else { p.parent = v.rootPart; v.rootPart.children.Add(p); }
                v.parts.Add(p);
            }
            var st = craft.GetNode("STATE");
            if (st != null)
                foreach (var val in st.values) SetState(v, val.name, val.value);
            if (v.totalMass == 0) v.totalMass = v.GetTotalMass();
            return v;
        }

        static Vector3 Vec(string s)
        {
            var c = s.Split(',').Select(x => float.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(c[0], c[1], c[2]);
        }

        /// <summary>Sets one of the vessel's state fields from its text.</summary>
        public static void SetState(Vessel v, string name, string value)
        {
            var f = typeof(Vessel).GetField(name);
            if (f == null) { UnityEngine.Debug.LogError("[Host] the vessel has no state value " + name); return; }
            var ic = CultureInfo.InvariantCulture;
            object o;
            if (f.FieldType == typeof(double)) o = double.Parse(value, ic);
            else if (f.FieldType == typeof(bool)) o = bool.Parse(value);
            else if (f.FieldType == typeof(Vector3d)) o = (Vector3d)Vec(value);
            else if (f.FieldType == typeof(Vector3)) o = Vec(value);
            else if (f.FieldType.IsEnum) o = Enum.Parse(f.FieldType, value, true);
            else o = value;
            f.SetValue(v, o);
        }

        /// <summary>kOS's part: a CPU on the vessel and every registered addon built for it.</summary>
        void BootProcessor()
        {
            Cpu = new CPU();
            Shared = new kOS.SharedObjects { Cpu = Cpu, Vessel = Vessel, KSPPart = Vessel.rootPart };
            var proc = Vessel.rootPart != null ? Vessel.rootPart.FindModuleImplementing<kOS.Module.kOSProcessor>() : null;
            if (proc != null) { proc.Shared = Shared; Shared.Processor = proc; }
            kOS.AddOns.AddonManager.RegisterAll(AssemblyLoader.loadedAssemblies.Select(a => a.assembly));
            new kOS.AddOns.AddonManager(Shared);
        }

        /// <summary>One rendered frame.</summary>
        public void Frame() { Loop.Frame(Time.fixedDeltaTime); }

        /// <summary>One physics frame: the clock, FixedUpdate, the pilot's input through the autopilot pass and the fly-by-wire handlers; then one rendered frame.</summary>
        public void Physics()
        {
            Planetarium.UT += Time.fixedDeltaTime;
            if (Vessel != null) foreach (var p in Vessel.parts) { p.ForceSum = Vector3d.zero; p.TorqueSum = Vector3d.zero; }
            Loop.FixedFrame();
            if (Vessel != null)
            {
                // the pilot's input, then the autopilot pass (pre, autopilot, post) and every fly-by-wire handler on it in turn
                Vessel.ctrlState.CopyFrom(FlightInputHandler.state);
                Vessel.OnPreAutopilotUpdate(Vessel.ctrlState);
                Vessel.OnAutopilotUpdate(Vessel.ctrlState);
                Vessel.OnPostAutopilotUpdate(Vessel.ctrlState);
                Vessel.OnFlyByWire(Vessel.ctrlState);
            }
            Frame();
        }

        public void Wait(int frames) { for (int i = 0; i < frames; i++) Physics(); }

        /// <summary>The player's keyboard: the key held and pressed for one rendered frame.</summary>
        public void Press(KeyCode k)
        {
            Input.Down.Add(k);
            Input.Held.Add(k);
            try { Frame(); }
            finally { Input.Down.Remove(k); Input.Held.Remove(k); }
        }
    }
}
