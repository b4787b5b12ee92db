using System.Runtime.CompilerServices;

namespace HoloHud
{
    // One HUD host per CPU, kept so other code can find it by CPU.
    [kOS.AddOns.kOSAddon("HOLO")]
    [kOS.Safe.Utilities.KOSNomenclature("HOLOAddon")]
    public class HoloAddon : kOS.Suffixed.Addon
    {
        /// <summary>
        /// Static, so it is shared by every processor's addon, and guarded by a lock. A later addon
        /// for the same CPU replaces the earlier host. The CPU is held weakly, so its entry goes
        /// with its CPU.
        /// </summary>
        static readonly ConditionalWeakTable<kOS.Safe.Execution.ICpu, HudHost> hosts = new ConditionalWeakTable<kOS.Safe.Execution.ICpu, HudHost>();
        public static HudHost HostFor(kOS.Safe.Execution.ICpu cpu)
        {
            // Returns null for a CPU that has no registered host.
            lock (hosts) { HudHost h; return hosts.TryGetValue(cpu, out h) ? h : null; }
        }

        public HoloAddon(kOS.SharedObjects shared) : base(shared)
        {
            var h = HudReg.Register(shared.Cpu, AddSuffix,
                o => ((kOS.Suffixed.Vector)o).ToVector3D(),
                v => new kOS.Suffixed.Vector(v), null);
            // Added to the lookup only after HudReg.Register returns, so HostFor never sees a
            // half-built host.
            lock (hosts) { hosts.Remove(shared.Cpu); hosts.Add(shared.Cpu, h); }
            // The eye reads the universal time straight from the game.
            HudEyeReg.Register(shared, AddSuffix, () => Planetarium.GetUniversalTime());
        }

        public override kOS.Safe.Encapsulation.BooleanValue Available() { return kOS.Safe.Encapsulation.BooleanValue.True; }
    }
}
