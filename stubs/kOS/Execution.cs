// Stand-in for kOS's processor side (kOS.Safe.Execution, kOS.SharedObjects): the CPU's global
// variables (kept under "$name", case-insensitive) and its stack of program contexts.
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Safe.Exceptions;

namespace kOS.Safe.Execution
{
    public interface IProgramContext { }

    public interface IPopContextNotifyee
    {
        bool OnPopContext(IProgramContext context);
    }

    public interface ICpu
    {
        object GetValue(object testValue, bool barewordOkay = false);
        void SetGlobal(string identifier, object value);
        IProgramContext GetCurrentContext();
        void AddPopContextNotifyee(IPopContextNotifyee notifyee);
    }

    public class ProgramContext : IProgramContext
    {
        public readonly string Name;
        public ProgramContext(string name) { Name = name; }
    }

    public class CPU : ICpu
    {
        readonly Dictionary<string, object> globals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Stack<IProgramContext> contexts = new Stack<IProgramContext>();
        readonly List<IPopContextNotifyee> notifyees = new List<IPopContextNotifyee>();

        public CPU() { contexts.Push(new ProgramContext("interpreter")); }

        static string Id(object o)
        {
            string s = o == null ? "" : o.ToString();
            return s.StartsWith("$", StringComparison.Ordinal) ? s : "$" + s;
        }

        /// <summary>The global's value; an identifier never set throws, as in kOS.</summary>
        public object GetValue(object testValue, bool barewordOkay = false)
        {
            // This stub looks a name up only among the globals, while kOS's CPU also searches the
            // local scopes of the running program before the globals.
            object v;
            lock (globals)
                if (globals.TryGetValue(Id(testValue), out v)) return v;
            if (barewordOkay) return testValue;
            throw new KOSUndefinedIdentifierException(Id(testValue).Substring(1), "");
        }

        public void SetGlobal(string identifier, object value)
        {
            lock (globals) globals[Id(identifier)] = Structure.FromPrimitive(value) ?? value;
        }

        public bool IdentifierExistsInScope(string identifier) { lock (globals) return globals.ContainsKey(Id(identifier)); }
        public void UnsetVariable(string identifier) { lock (globals) globals.Remove(Id(identifier)); }

        public IProgramContext GetCurrentContext() { return contexts.Peek(); }
        public void AddPopContextNotifyee(IPopContextNotifyee n) { if (!notifyees.Contains(n)) notifyees.Add(n); }

        /// <summary>A program starts: a new context on top.</summary>
        public void PushContext(IProgramContext c) { contexts.Push(c); }

        /// <summary>A program ends: its context goes, and every notifyee is told.</summary>
        public void PopContext()
        {
            if (contexts.Count <= 1) return;
            var c = contexts.Pop();
            foreach (var n in notifyees.ToArray())
                if (!n.OnPopContext(c)) notifyees.Remove(n);
        }
    }
}

namespace kOS.Safe.Utilities
{
    public class SafeSharedObjects
    {
        public kOS.Safe.Execution.ICpu Cpu;
    }
}

namespace kOS
{
    public class SharedObjects : kOS.Safe.Utilities.SafeSharedObjects
    {
        public Vessel Vessel;
        public Part KSPPart;
        public object Processor;
        public kOS.AddOns.AddonManager AddonManager;
    }
}

namespace kOS.Safe.Module
{
    public enum ProcessorModes { OFF, READY, STARVED }
}

namespace kOS.Module
{
    public class kOSProcessor : PartModule
    {
        public kOS.Safe.Module.ProcessorModes ProcessorMode = kOS.Safe.Module.ProcessorModes.READY;
        public kOS.SharedObjects Shared;
    }
}
