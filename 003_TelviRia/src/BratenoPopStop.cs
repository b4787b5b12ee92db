using System;
using kOS.Safe.Execution;

namespace TelviRia
{
    // Runs the stop action whenever the CPU pops a program context.
    public class BratenoPopStop : IPopContextNotifyee
    {
        private readonly Action stop;
        public BratenoPopStop(Action onPop) { stop = onPop; }
        public bool OnPopContext(IProgramContext context)
        {
            // A failing stop action is swallowed so it cannot disturb the CPU's context pop; every
            // popped context, not only the delivery's own, calls it.
            try { if (stop != null) stop(); } catch (Exception) { }
            return true;
        }
    }

    // Stops a long-running delivery when its kOS program ends. The notifyee fires for
    // every popped context, so Stamp the context at dispatch; Gone reports true once
    // the CPU's current context is no longer the stamped one.
    public class BratenoSndOwner
    {
        private readonly kOS.Safe.Execution.ICpu cpu;
        private readonly BratenoPopStop pop;
        private object ctx;

        public BratenoSndOwner(kOS.Safe.Execution.ICpu c, Action onPop)
        {
            cpu = c;
            pop = new BratenoPopStop(onPop);
            cpu.AddPopContextNotifyee(pop);
        }
        public void Stamp() { ctx = cpu.GetCurrentContext(); }
        public bool Gone()
        {
            // Reads false before Stamp and when the CPU query throws, so an unknown state never
            // counts as the program having ended.
            try { return ctx != null && !ReferenceEquals(ctx, cpu.GetCurrentContext()); }
            catch (Exception) { return false; }
        }
    }
}
