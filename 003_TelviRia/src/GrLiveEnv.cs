/*
 * Adapts a kOS CPU to IGrEnv by reading and writing script globals, putting "$" in front of each
 * name before the CPU lookup or assignment; values read come back wrapped as Structure.
 */
namespace TelviRia {

    public class GrLiveEnv : IGrEnv
    {
        readonly kOS.Safe.Execution.ICpu cpu;
        public GrLiveEnv(kOS.Safe.Execution.ICpu c) => cpu = c;

        public kOS.Safe.Encapsulation.Structure Get(string name)
            => kOS.Safe.Encapsulation.Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + name));

        public void Set(string name, kOS.Safe.Encapsulation.Structure v) => cpu.SetGlobal("$" + name, v);
    }
}
